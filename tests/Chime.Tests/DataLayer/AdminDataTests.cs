using System;
using DataLayer;
using DataLayer.DTOs;
using Xunit;

namespace Chime.Tests.DataLayer
{
    [Collection("Settings")]
    public class AdminDataTests
    {
        [Fact]
        public void TextResourcesAreCreatedUpdatedAndListed()
        {
            var name = "Texts " + Guid.NewGuid().ToString("N");
            var model = new TextResourceDetails { name = name, description = "Test texts", language = 1 };
            model.Resources[TextResourceTypes.WelcomeMessage.ToString()].Text = "Welcome to the help desk";
            AdminData.Instance.CreateTextResource(model);

            var created = AdminData.Instance.GetTextResource(name);
            Assert.Equal("Welcome to the help desk", created.Resources[TextResourceTypes.WelcomeMessage.ToString()].Text);
            created.Resources[TextResourceTypes.WelcomeMessage.ToString()].Text = "Hello again";
            created.description = "Updated";
            AdminData.Instance.UpdateTextResource(created);

            var updated = AdminData.Instance.GetTextResource(created.id);
            Assert.Equal("Hello again", updated.Resources[TextResourceTypes.WelcomeMessage.ToString()].Text);
            Assert.Contains(AdminData.Instance.GetTextResourceGridInfo(), g => g.id == created.id && g.description == "Updated" && g.language == "English");
            Assert.Throws<ArgumentException>(() => AdminData.Instance.CreateTextResource(model));
        }
    }
}
