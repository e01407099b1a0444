/*
 * Checks ScriptConfig.Load on its own. A missing file is written out with commented defaults and a
 * not-found ticker. An edited file is read with sections and keys in any case and inline comments
 * stripped, and values that fail to parse fall back to their defaults.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PedSelector.Tests
{
    public class ScriptConfigTests : HostTest
    {
        [Fact]
        public void Load_WithNoFile_WritesCommentedDefaultsAndPostsNotFound()
        {
            // Deleting the file first makes Load take the not-found path even if an earlier test
            // wrote one.
            if (File.Exists(IniPath)) File.Delete(IniPath);

            ScriptConfig.Load();

            string written = File.ReadAllText(IniPath);
            Assert.Contains("; Open or close the main PedSelector menu", written);
            Assert.Contains("OpenMenuKey = L", written);
            Assert.True(Ticker("PedSelector.ini not found"));
            Assert.Equal(Keys.L, ScriptConfig.OpenMenuKey);
            Assert.Equal(4, ScriptConfig.BodyguardMaxCount);
            Assert.Equal(0.05f, ScriptConfig.BodyguardRetreatHealthThreshold);
        }

        [Fact]
        public void Load_ReadsEditedFile_AndFallsBackOnBadValues()
        {
            WriteIni("[hotkeys]\nopenmenukey = k ; inline comment\nReloadConfigKey = NoSuchKey\n"
                + "[MENU]\nMaxItems = 12 ; scroll\nOffsetX = wide\n"
                + "[Bodyguard]\nFollowDistance = 7.5\nMaxCount = many\n"
                + "[Notifications]\nShowLoadNotification = no\n");

            ScriptConfig.Load();

            Assert.Equal(Keys.K, ScriptConfig.OpenMenuKey);
            // An unknown key name falls back to F5 and posts a ticker naming it.
            Assert.Equal(Keys.F5, ScriptConfig.ReloadConfigKey);
            Assert.True(Ticker("unknown key \"NoSuchKey\""));
            Assert.Equal(12, ScriptConfig.MenuMaxItems);
            // Numbers that fail to parse fall back: OffsetX to 0 and MaxCount to 4.
            Assert.Equal(0f, ScriptConfig.MenuOffsetX);
            Assert.Equal(7.5f, ScriptConfig.BodyguardFollowDistance);
            Assert.Equal(4, ScriptConfig.BodyguardMaxCount);
            // "no" is read as false, though the default is on.
            Assert.False(ScriptConfig.ShowLoadNotification);
            // The file was found, so no not-found ticker is posted.
            Assert.False(Ticker("not found"));
        }
    }
}
