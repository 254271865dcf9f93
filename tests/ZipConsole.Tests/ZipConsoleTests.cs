/*
 * Exercises the ZipConsole program end to end through the ZipRun helper, which starts it, types
 * answers at its prompts and waits for its output. Each test builds project folders and config
 * keys, drives one or more menu rounds, and then checks the archive paths and entry names that
 * were produced. A round is picked from the numbered menu or by a typed folder path, gets a
 * version, and ends at ZipRun.KeyPrompt, where a key press decides what happens next.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace ZipConsole.Tests;

public class ZipConsoleTests
{
    /// <summary>
    /// Every archive of an intact project must list exactly these relative entries, including a
    /// nested path and a non-ASCII name.
    /// </summary>
    static readonly string[] ProjectEntries = ["a.txt", "sub/b.txt", "说明.txt"];

    [Fact]
    public void MenuListsKeysTwoALineAndAnOddLastKeyAlone()
    {
        using var run = new ZipRun();
        string[] keys = ["CN-BI", "CN-FI", "KR-BI"];
        // Removes every dashed config key except the three listed, so the menu has three entries
        // and shows the odd third one on a line by itself.
        run.Config.Descendants("add").Where(e => e.Attribute("key")!.Value.Contains('-') && !keys.Contains(e.Attribute("key")!.Value)).Remove();
        run.Project("CN-BI");
        run.Start();
        run.WaitFor("1: CN-BI, 2: CN-FI\n");
        run.WaitFor("3: KR-BI\n");
        run.Zip("1", "1000");
        run.Quit();
    }

    [Fact]
    public void ProjectPickedByNumberZipsUnderRegionVersionAndCategory_AnyOtherKeyStartsANewRound()
    {
        using var run = new ZipRun();
        run.Project("CN-BI");
        run.Project("KR-FI");
        run.Start();
        run.Zip("1", "1000");
        Assert.Equal(ProjectEntries, ZipRun.Entries(run.Archive("CN-1.0.0.0/BiologicalMedicine/CN-BI_1.0.0.0.zip")));
        // Any key other than the handled ones returns to the menu for another round; "11" then
        // picks KR-FI and takes a dotted version as typed.
        run.Type("x");
        run.Zip("11", "1.2.3.4");
        Assert.Equal(ProjectEntries, ZipRun.Entries(run.Archive("KR-1.2.3.4/Financial/KR-FI_1.2.3.4.zip")));
        run.Quit();
    }

    [Fact]
    public void TypedFolderPathZipsUnderItsVersion()
    {
        using var run = new ZipRun();
        var dragged = run.Project("dragged", run.Root);
        run.Start();
        run.Zip(dragged, "2000");
        Assert.Equal(ProjectEntries, ZipRun.Entries(run.Archive("2.0.0.0/2.0.0.0.zip")));
        run.Quit();
    }

    [Fact]
    public void VersionNThenANameGivesAnArchiveOfThatName()
    {
        using var run = new ZipRun();
        run.Project("CN-BI");
        run.Start();
        run.Answer("0: All", "1");
        // Answering "N" at the version prompt asks for a file name. "CN-BI_beta" keeps its key
        // prefix, so it gives CN-beta/BiologicalMedicine, while "release" has no key and gets a
        // plain folder.
        run.Answer("N 自定义", "N");
        run.Answer("请输入压缩文件名", "CN-BI_beta");
        run.WaitFor(ZipRun.KeyPrompt);
        Assert.Equal(ProjectEntries, ZipRun.Entries(run.Archive("CN-beta/BiologicalMedicine/CN-BI_beta.zip")));
        run.Type("x");
        run.Answer("0: All", "1");
        run.Answer("N 自定义", "N");
        run.Answer("请输入压缩文件名", "release");
        run.WaitFor(ZipRun.KeyPrompt);
        Assert.Equal(ProjectEntries, ZipRun.Entries(run.Archive("release/release.zip")));
        run.Quit();
    }

    [Fact]
    public void AllZipsEveryExistingProjectAndPromptsOnceAfterTheLast()
    {
        using var run = new ZipRun();
        run.Project("CN-BI");
        run.Project("KR-FI");
        run.Project("KR-PA");
        run.Start();
        run.Answer("0: All", "0");
        run.Answer("或 1000", "3000");
        var shown = run.WaitFor(ZipRun.KeyPrompt);
        Assert.Equal(ProjectEntries, ZipRun.Entries(run.Archive("CN-3.0.0.0/BiologicalMedicine/CN-BI_3.0.0.0.zip")));
        Assert.Equal(ProjectEntries, ZipRun.Entries(run.Archive("KR-3.0.0.0/Financial/KR-FI_3.0.0.0.zip")));
        Assert.Equal(ProjectEntries, ZipRun.Entries(run.Archive("KR-3.0.0.0/Patent/KR-PA_3.0.0.0.zip")));
        // The count of 13 missing-folder messages comes from the configured keys that have no
        // project folder here; exactly one "已完成！" is printed, and only after the last archive
        // name.
        Assert.Equal(13, Regex.Count(shown, "目录不存在！"));
        Assert.Equal(1, Regex.Count(shown, "已完成！"));
        Assert.True(shown.IndexOf("已完成！") > shown.IndexOf("KR-PA_3.0.0.0.zip"));
        run.Quit();
    }

    [Fact]
    public void MissingProjectFolderZipsItsBaseForThatRoundOnly()
    {
        using var run = new ZipRun();
        run.Project("CN-BI");
        run.Start();
        // CN-FI has no folder, so its archive holds the base folder, and every entry is prefixed
        // with CN-BI/. The next round, on key 1, zips CN-BI normally.
        run.Zip("3", "1000");
        Assert.Equal(["CN-BI/a.txt", "CN-BI/sub/b.txt", "CN-BI/说明.txt"], ZipRun.Entries(run.Archive("CN-1.0.0.0/Financial/CN-FI_1.0.0.0.zip")));
        run.Type("x");
        run.Zip("1", "2000");
        Assert.Equal(ProjectEntries, ZipRun.Entries(run.Archive("CN-2.0.0.0/BiologicalMedicine/CN-BI_2.0.0.0.zip")));
        run.Quit();
    }

    [Fact]
    public void BackspaceCopiesTheArchiveFolderToCopyDirAndPromptsAgain()
    {
        using var run = new ZipRun();
        run.Project("CN-BI");
        run.Project("KR-PA");
        var dragged = run.Project("dragged", run.Root);
        run.Start();
        run.Zip("1", "1000");
        // "\x7f" stands for the backspace key. Its copy puts the category folder and archive under
        // run.Copy, but the dragged archive lands at the top of run.Copy.
        run.Type("\x7f");
        run.WaitFor(ZipRun.KeyPrompt);
        Assert.True(File.Exists(Path.Combine(run.Copy, "BiologicalMedicine", "CN-BI_1.0.0.0.zip")));
        run.Type("x");
        run.Zip(dragged, "2000");
        run.Type("\x7f");
        run.WaitFor(ZipRun.KeyPrompt);
        Assert.True(File.Exists(Path.Combine(run.Copy, "2.0.0.0.zip")));
        run.Type("x");
        run.Answer("0: All", "0");
        run.Answer("或 1000", "3000");
        run.WaitFor(ZipRun.KeyPrompt);
        run.Type("\x7f");
        run.WaitFor(ZipRun.KeyPrompt);
        Assert.True(File.Exists(Path.Combine(run.Copy, "BiologicalMedicine", "CN-BI_3.0.0.0.zip")));
        Assert.True(File.Exists(Path.Combine(run.Copy, "Patent", "KR-PA_3.0.0.0.zip")));
        run.Quit();
    }

    [Fact]
    public void EnterAsksExplorerToSelectTheArchive()
    {
        using var run = new ZipRun();
        run.Project("CN-BI");
        run.Start();
        run.Zip("1", "1000");
        // Enter only prints the explorer.exe /select command with the archive path, so the test
        // waits for that text.
        run.Type("\r");
        run.WaitFor("explorer.exe /select,");
        run.WaitFor("CN-BI_1.0.0.0.zip\n");
        run.Quit();
    }

    [Fact]
    public void RememberedFoldersThatNoLongerExistAreDroppedAndSaved()
    {
        using var run = new ZipRun();
        run.Project("CN-BI");
        var hash = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes("file://" + run.Exe)));
        var userConfig = Path.Combine(run.Home, ".local", "share", "ZipConsole", "ZipConsole.exe_Url_" + hash, "user.config");
        Directory.CreateDirectory(Path.GetDirectoryName(userConfig)!);
        File.WriteAllText(userConfig, $"""
            <?xml version="1.0" encoding="utf-8"?>
            <configuration>
              <configSections>
                <sectionGroup name="userSettings" type="System.Configuration.UserSettingsGroup, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089">
                  <section name="ZipConsole.Properties.Settings" type="System.Configuration.ClientSettingsSection, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" />
                </sectionGroup>
              </configSections>
              <userSettings><ZipConsole.Properties.Settings>
                <setting name="HistoryFilePaths" serializeAs="String"><value>{run.Cn},{run.Root}/gone</value></setting>
              </ZipConsole.Properties.Settings></userSettings>
            </configuration>
            """);
        run.Start();
        run.Zip("1", "1000");
        // After a single round, the saved history keeps only run.Cn; the missing folder has been
        // dropped and written back.
        Assert.Equal(run.Cn, XDocument.Load(userConfig).Descendants("value").Single().Value);
        run.Quit();
    }

    [Fact]
    public void BadVersionOrPathStartsTheMenuAgainOnceEvenFromAll_ABlankNameIsAskedAgain()
    {
        using var run = new ZipRun();
        run.Project("CN-BI");
        run.Project("KR-FI");
        run.Start();
        run.Answer("0: All", "0");
        // "abc", "1.2.3" and a missing path each return to the menu once, and none of them
        // produces an archive.
        run.Answer("或 1000", "abc");
        run.Answer("0: All", "1");
        run.Answer("N 自定义", "1.2.3");
        run.Answer("0: All", Path.Combine(run.Root, "gone"));
        run.Answer("0: All", "1");
        run.Answer("N 自定义", "N");
        run.Answer("请输入压缩文件名", "");
        run.Answer("请输入压缩文件名", "CN-BI_ok");
        run.WaitFor(ZipRun.KeyPrompt);
        // A blank name is asked for again, so the only directory created is CN-ok, from
        // "CN-BI_ok".
        Assert.Equal(["CN-ok"], Directory.GetDirectories(run.Archive("")).Select(Path.GetFileName));
        run.Quit();
    }
}
