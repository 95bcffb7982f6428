using System.ComponentModel.Composition.Hosting;
using ScrumFactory.Team.ViewModel;
using Xunit;

namespace Security.Tests
{
    public class ComponentTests
    {
        [Fact]
        public void BadLoginMessageNamesTheProvider()
        {
            // OAuthWindowClientSide shows it, with the provider's name, when the provider refuses a login.
            Assert.Equal("The Factory could not validate your Google credentials.",
                string.Format(ScrumFactory.Login.Properties.Resources.Factory_could_not_validate_credentials, "Google"));
        }

        [Fact]
        public void TeamViewsImportsAreExported()
        {
            // Contacts and PendingMemberships import their models by type.
            CompositionContainer container = new CompositionContainer(new TypeCatalog(typeof(ContactListViewModel), typeof(PendingMembershipsListViewModel)));
            Assert.NotNull(container.GetExportedValue<ContactListViewModel>());
            Assert.NotNull(container.GetExportedValue<PendingMembershipsListViewModel>());
        }
    }
}
