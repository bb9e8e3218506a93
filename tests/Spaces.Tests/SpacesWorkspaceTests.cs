using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Melritec.Spaces;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 005: workspace persistence and dirty tracking, sticky notes, the runtime editor's object list.</summary>
    public class SpacesWorkspaceTests : PlatformTest
    {
        /// <summary>The README's workspace script, pointed at this test's server and the sample image.</summary>
        static string ReadmeScript(string serverUrl)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Spaces.slnx"))) dir = dir.Parent;
            string readme = File.ReadAllText(Path.Combine(dir.FullName, "README.md"));
            string block = Regex.Matches(readme, "```\n(.*?)```", RegexOptions.Singleline).Select(m => m.Groups[1].Value)
                .First(b => b.Contains("WorkspaceController.SaveOnline"));
            return block.Replace("http://127.0.0.1:5080/platform/", serverUrl).Replace("tests/Spaces.Tests/Data/poster.png", Poster);
        }

        [Fact] // H7, H8, H9, H10 through Host: the README's run — upload, note, wall, save, re-entry
        public void NoteAndWallAreSavedWithTheSnapshotAndRestoredOnReentryFromHost()
        {
            string output = Host(ReadmeScript(Server.Url));

            Assert.Contains("menu/library/#0/button.MediumButton.mediumName = poster.png", output);
            string snapshot = Server.Store.WorkspaceById("demo-workspace").snapshot;
            Assert.Contains("\"text\":\"Bring the slides\"", snapshot);
            Assert.Contains(Server.Store.Media.Single().identifier, snapshot);
            var prints = output.Split('\n').Where(l => l.StartsWith("StickyNote/") || l.StartsWith("MediaWall/")).Select(l => l.Trim()).ToArray();
            Assert.Equal(new[]
            {
                "MediaWall/screen/pageHolder/#0.ImageController.ownImage.sprite.texture.width = 4",
                "StickyNote/textObject.TextMeshProUGUI.text = Bring the slides",
                "MediaWall/screen/pageHolder/#0.ImageController.ownImage.sprite.texture.width = 4",
            }, prints);
            Assert.Single(Object.FindObjectsOfType<StickyNote>());
            Assert.DoesNotContain(Logs, l => l.StartsWith("Exception") || l.StartsWith("Error"));
        }
    }
}
