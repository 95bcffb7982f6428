/*
 * Exported WPF user control showing pending memberships, bound to the view model MEF injects under
 * the PendingMembershipsListViewModel contract; the IView member exposes the control's WPF
 * visibility to callers that only hold the interface.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace ScrumFactory.Team
{
    /// <summary>
    /// Interaction logic for PendingMemberships.xaml
    /// </summary>
    [Export]
    public partial class PendingMemberships : UserControl, ScrumFactory.Composition.View.IView
    {
        private object model;

        public PendingMemberships()
        {
            InitializeComponent();
        }

        [Import(typeof(ScrumFactory.Team.ViewModel.PendingMembershipsListViewModel))]
        public object Model
        {
            get { return model; }
            set
            {
                model = value;
                // Bindings use this object as their source, so a null injection leaves the view
                // with no data.
                DataContext = model;
            }
        }

        #region IView Members

        bool ScrumFactory.Composition.View.IView.IsVisible
        {
            // The WPF IsVisible value is false when an ancestor is hidden, not only when this
            // control's Visibility is changed.
            get { return this.IsVisible; }
        }

        #endregion
    }
}
