/*
 * Checks model lookups through IModelManagerOwner on the fixture's remote server. The tests expect
 * exactly two models there: Retail, the default, and Wholesale, each with names in lv-LV and
 * ru-RU. A culture without its own name, such as fr-FR, falls back to the default name. An unknown
 * ID or a string that is not a GUID gives null, and on the local server the bad string is also
 * written to standard error.
 */
namespace Torretra.MWS.Tests
{
    using System;
    using System.Collections;
    using System.IO;
    using Torretra.MWS.Common.RelationalModel.Interfaces;
    using Xunit;

    [Collection("Server")]
    public class ModelTests
    {
        /// <summary>
        /// The tests compare results against these fixed IDs for Retail and Wholesale, so the
        /// server's model data must carry the same ones.
        /// </summary>
        private static readonly Guid Retail = new Guid("6f1c2a3e-0b4d-4e5f-9a10-2b3c4d5e6f70");
        private static readonly Guid Wholesale = new Guid("8a2d3b4f-1c5e-4f60-8b21-3c4d5e6f7a81");
        private readonly IModelManagerOwner models;
        private readonly ServerFixture fixture;

        public ModelTests(ServerFixture fixture)
        {
            this.fixture = fixture;
            models = (IModelManagerOwner)fixture.Remote;
        }

        [Fact]
        public void CurrentModelIsTheDefaultOneNamedInTheCultureAskedForElseByItsDefaultName()
        {
            Assert.Equal(Retail, models.GetCurrentModel().ID);
            Assert.Equal("Retail", models.GetCurrentModel().Name);
            Assert.Equal("Mazumtirdzniecība", models.GetCurrentModel("lv-LV").Name);
            // fr-FR has no name of its own, so the default name "Retail" is expected.
            Assert.Equal("Retail", models.GetCurrentModel("fr-FR").Name);
        }

        [Fact]
        public void GetModelFindsAModelByIdInTheCultureAskedForAndAnUnknownIdGivesNull()
        {
            Assert.Equal("Wholesale", models.GetModel(Wholesale).Name);
            Assert.Equal("Опт", models.GetModel(Wholesale, "ru-RU").Name);
            Assert.Null(models.GetModel(Guid.NewGuid()));
            Assert.Null(models.GetModel(Guid.NewGuid(), "ru-RU"));
        }

        [Fact]
        public void GetModelInfoListsEveryModelAndChangeModelGivesTheOneAskedFor()
        {
            ICollection info = models.GetModelInfo;
            Assert.Equal(2, info.Count);
            Assert.True(GetIds(info).Contains(Wholesale));
            Assert.Equal(Wholesale, models.ChangeModel(Wholesale).ID);
            Assert.NotNull(fixture.Remote.ModelManager);
        }

        [Fact]
        public void GetModelByStrParsesTheIdAndANonGuidStringIsPublishedAndGivesNull()
        {
            Assert.Equal("Wholesale", models.GetModelByStr(Wholesale.ToString()).Name);
            Assert.Equal("Vairumtirdzniecība", models.GetModelByStr(Wholesale.ToString(), "lv-LV").Name);
            Assert.Null(models.GetModelByStr("no guid"));
            Assert.Null(models.GetModelByStr("no guid", "lv-LV"));

            // The error text is checked on the local server object because Console.SetError
            // redirects standard error only in this process; the remote calls above give null, but
            // their output never reaches here.
            IModelManagerOwner local = (IModelManagerOwner)fixture.Local;
            TextWriter error = Console.Error;
            StringWriter published = new StringWriter();
            Console.SetError(published);
            try
            {
                Assert.Null(local.GetModelByStr("no guid"));
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.Contains("'no guid' is not a valid GUID", published.ToString());
        }

        [Fact]
        public void UpdateCurrentModelKeepsTheDefaultModelWithItsCultureNames()
        {
            // After a refresh, the default model, its ru-RU name and the count of two must all be
            // unchanged.
            models.UpdateCurrentModel();
            Assert.Equal(Retail, models.GetCurrentModel().ID);
            Assert.Equal("Розница", models.GetCurrentModel("ru-RU").Name);
            Assert.Equal(2, models.GetModelInfo.Count);
        }

        /// <summary>
        /// Copies each model's ID into a list so the test can check with Contains for a single ID.
        /// </summary>
        private static ArrayList GetIds(ICollection info)
        {
            ArrayList ids = new ArrayList();
            foreach (IModel model in info)
            {
                ids.Add(model.ID);
            }
            return ids;
        }
    }
}
