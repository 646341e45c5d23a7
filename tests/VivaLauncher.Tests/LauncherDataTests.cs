/*
 * Tests of the launcher's data code: the settings file, the Entity Framework database of game
 * versions and installed cards, and the JSON parsing of the card catalogue and the version list.
 * Each test instance first points XDG_CONFIG_HOME at a new folder under the temp path. That
 * variable is shared by the whole process, so tests are run one at a time, and one test's folder
 * cannot change under another. A small ErrorWindow class with an empty constructor is declared in
 * the launcher's namespace, so the code that builds one compiles without WPF.
 */
using System;
using System.IO;
using System.Linq;
using Data.DbModels;
using Data.JsonModels;
using VivaLauncher.API.Components;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VivaLauncher
{
    // The launcher's ErrorWindow is a WPF window; the linked converter only constructs one.
    public class ErrorWindow
    {
        /// <summary>
        /// The exception is discarded, so nothing is shown or kept.
        /// </summary>
        public ErrorWindow(Exception exception) { }
    }
}

namespace VivaLauncher.Tests
{
    public class LauncherDataTests
    {
        /// <summary>
        /// Two arrays: the first holds a character (ID 1) followed by its skin (ID 2), whose
        /// download URI contains a space; the second holds one clothing card (ID 5) of category
        /// jacket. The refusal test edits the "skin" and "jacket" values.
        /// </summary>
        private const string Catalogue = @"[[
            {""ID"":1,""FullName"":""Anna"",""DirectDownloadURI"":""http://h/cards/anna.png"",""Thumbnail"":""http://h/t.png"",""Type"":""character"",""Author"":""a"",""Version"":1},
            {""ID"":2,""FullName"":""Anna skin"",""DirectDownloadURI"":""http://h/cards/anna skin.png"",""Thumbnail"":""http://h/t.png"",""Type"":""skin"",""Author"":""a"",""Version"":1}],
            [{""ID"":5,""FullName"":""Red jacket"",""DirectDownloadURI"":""http://h/cards/red.png"",""Thumbnail"":""http://h/t.png"",""Type"":""clothing"",""Author"":""b"",""Version"":1,""Category"":""jacket""}]]";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test sets the variable to its own new
        /// folder before it runs.
        /// </summary>
        public LauncherDataTests()
        {
            // The launcher keeps its files under the user's application data folder.
            string config = Path.Combine(Path.GetTempPath(), "VivaLauncherTests", Guid.NewGuid().ToString("N"), "config");
            Directory.CreateDirectory(config);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        }

        [Fact]
        public void Settings_MissingFileGivesDefaults_AndEachToggleIsSavedAtOnce()
        {
            // With no settings file, reading one writes the file and gives defaults: update checks
            // and beta removal on, segment "api", and a game folder ending in Game.
            Configuration.PersistentData defaults = Configuration.PersistentData.ReadFromFile();
            Assert.True(File.Exists(DirInfo.PersistentDir.Value));
            Assert.True(defaults.LauncherUpdateChecks);
            Assert.True(defaults.RemoveDepreciatedBetas);
            Assert.Equal("api", defaults.APISegmentType);
            Assert.EndsWith("Game", DirInfo.ExecutablesDir.Value);

            // Each property is set on a fresh read and never saved by a separate call, so the
            // checks after the reread pass only if each setter writes the file at once.
            Configuration.PersistentData.ReadFromFile().LauncherUpdateChecks = false;
            Configuration.PersistentData.ReadFromFile().RemoveDepreciatedBetas = false;
            Configuration.PersistentData.ReadFromFile().GameInstallDirectory = "D:\\Games";

            Configuration.PersistentData reread = Configuration.PersistentData.ReadFromFile();
            Assert.False(reread.LauncherUpdateChecks);
            Assert.False(reread.RemoveDepreciatedBetas);
            // The install directory setting is what ExecutablesDir reports, replacing the default
            // folder seen above.
            Assert.Equal("D:\\Games", DirInfo.ExecutablesDir.Value);
        }

        [Fact]
        public void Database_IsCreated_KeepsVersionsByName_AndRedeemedBetasWithTheirCode()
        {
            using (VivaDbContext context = new VivaDbContext())
            {
                // EnsureCreated returns true only when it has just created the database, so none
                // may exist yet.
                Assert.True(context.Database.EnsureCreated());
                context.AvailableGameVersions.Add(new GameVersionModel { VersionName = "Viva Project 0.8", VersionLadder = 8, Type = GameVersionModel.GameVersionType.Release });
                context.AvailableGameVersions.Add(new GameVersionModel { VersionName = "Viva Project 0.9b", VersionLadder = 9, HotfixLadder = 1, Code = "BETA", Type = GameVersionModel.GameVersionType.Beta });
                context.SaveChanges();
            }

            using (VivaDbContext context = new VivaDbContext())
            {
                // Find looks up by primary key, so finding a version by its name shows that the
                // name is the key.
                GameVersionModel beta = context.AvailableGameVersions.Find("Viva Project 0.9b");
                Assert.Equal("BETA", beta.Code);
                Assert.Equal(GameVersionModel.GameVersionType.Beta, beta.Type);
                Assert.False(beta.IsCardCompatible);
                // An unknown name gives null rather than an exception.
                Assert.Null(context.AvailableGameVersions.Find("Viva Project 1.0"));

                // A version name is the key: the same name cannot be stored twice.
                context.AvailableGameVersions.Add(new GameVersionModel { VersionName = "Viva Project 0.8" });
                Assert.ThrowsAny<Exception>(() => context.SaveChanges());
            }
        }

        [Fact]
        public void Catalogue_ReadsCharacterSkinPairsAndClothing_AndInstalledCardsAreKeptAndRemoved()
        {
            // The result mirrors the JSON nesting, and the strings "character" and "jacket" become
            // enum values.
            CardResponse[][] cards = CardResponse.CardResponseFromJson(Catalogue);
            Assert.Equal(TypeEnum.Character, cards[0][0].Type);
            Assert.Equal(Category.Jacket, cards[1][0].Category);

            // As StartupWindow and CardManager pair them: a character and the entry after it.
            CharacterCardModel character = new CharacterCardModel(new ClothingCardModel(cards[0][0]), new ClothingCardModel(cards[0][1]));
            // The skin model takes the skin entry first and the character second, the reverse of
            // the character model, so each records the other's ID: the character gets 2 and the
            // skin 1.
            CharacterSkinCardModel skin = new CharacterSkinCardModel(new ClothingCardModel(cards[0][1]), new ClothingCardModel(cards[0][0]));
            ClothingCardModel clothing = new ClothingCardModel(cards[1][0]);
            Assert.Equal(2, character.AssociatedSkinCardID);
            Assert.Equal(1, skin.AssociatedCharacterCardID);
            // The character's URI ends in anna.png, giving "anna" without the extension; the
            // skin's name keeps the extension and its space encoded as %20.
            Assert.Equal("anna", character.GetCardFileName());
            Assert.Equal("anna%20skin.png", skin.GetCardFileNameWithExtension());
            Assert.Equal(ClothingCardModel.CardCategoryEnum.Jacket, clothing.CardCategory);

            using (VivaDbContext context = new VivaDbContext())
            {
                context.Database.EnsureCreated();
                context.InstalledCharacterCards.Add(character);
                context.InstalledCharacterSkinCards.Add(skin);
                context.InstalledClothingCards.Add(clothing);
                context.SaveChanges();
            }

            using (VivaDbContext context = new VivaDbContext())
            {
                // The skin saved in the first context is read back in a second one with its
                // catalogue ID of 2, so the database does not assign a new one.
                Assert.Equal(2, context.InstalledCharacterSkinCards.Single().ID);
                // These entities were loaded in the other context; Remove attaches each one by its
                // key and marks it deleted.
                context.InstalledCharacterCards.Remove(character);
                context.InstalledClothingCards.Remove(clothing);
                context.SaveChanges();
                Assert.Empty(context.InstalledCharacterCards);
                Assert.Empty(context.InstalledClothingCards);
            }
        }

        [Fact]
        public void Catalogue_WithAnUnknownTypeOrCategory_IsRefused()
        {
            // "hat" is not a known card type and "cape" is not a known category, so parsing must
            // throw rather than fall back to some value.
            Assert.ThrowsAny<Exception>(() => CardResponse.CardResponseFromJson(Catalogue.Replace("\"skin\"", "\"hat\"")));
            Assert.ThrowsAny<Exception>(() => CardResponse.CardResponseFromJson(Catalogue.Replace("\"jacket\"", "\"cape\"")));
        }

        [Fact]
        public void VersionList_ReadsLaddersSentAsText_AndRefusesOneThatIsNoNumber()
        {
            // The ladders are sent as the strings "8" and "2" and must come back as the numbers 8
            // and 2, while Type stays the plain string "release".
            string json = @"[{""DirectDownloadURI"":""http://h/games/a.zip"",""VersionName"":""Viva Project 0.8"",""VersionLadder"":""8"",""HotfixLadder"":""2"",""Type"":""release""}]";
            APIVersion version = APIVersion.APIVersionFromJson(json).Single();
            Assert.Equal(8, version.VersionLadder);
            Assert.Equal(2, version.HotfixLadder);
            Assert.Equal("release", version.Type);

            // "eight" cannot be read as a number, so the whole list is refused.
            Assert.ThrowsAny<Exception>(() => APIVersion.APIVersionFromJson(json.Replace("\"8\"", "\"eight\"")));
        }
    }
}
