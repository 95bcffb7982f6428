/*
 * Empty class that MEF exports under its own type, so a container can create it by type.
 */
using System.ComponentModel.Composition;

namespace ScrumFactory.Team.ViewModel
{
    [Export]
    public class PendingMembershipsListViewModel
    {
    }
}
