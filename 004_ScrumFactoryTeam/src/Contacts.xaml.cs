/*
 * Exported WPF user control whose bindings resolve against the contact list view model that MEF
 * injects under the ContactListViewModel contract, and which reports its rendered visibility
 * through the composition view interface.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;

namespace ScrumFactory.Team
{
    /// <summary>
    /// Interaction logic for Contacts.xaml
    /// </summary>
    [Export]
    public partial class Contacts : UserControl, ScrumFactory.Composition.View.IView
    {
        private object model;

        public Contacts()
        {
            InitializeComponent();
        }

        [Import(typeof(ScrumFactory.Team.ViewModel.ContactListViewModel))]
        public object Model
        {
            get { return model; }
            set
            {
                model = value;
                // Setting DataContext in the setter means the bindings follow whatever object the
                // container assigns, including later reassignments.
                DataContext = model;
            }
        }

        #region IView Members

        bool ScrumFactory.Composition.View.IView.IsVisible
        {
            get { return this.IsVisible; }
        }

        #endregion
    }
}
