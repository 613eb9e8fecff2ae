/*
 * Tests the Cursor command path piece by piece. CursorCommandResolver runs over a small alias
 * catalog and a temporary workspace. WorkspaceFileIndex is tested on its own, and
 * CursorSkillCatalog is tested loading its JSON file and skill folders. The expected injections
 * tie each spoken shape to a token and its surrounding words. The expected messages tie each
 * unresolvable phrase to what the user is told.
 */
using Murmur.Abstractions;
using Murmur.Core.Cursor;

namespace Murmur.Tests;

public class CursorTests
{
    /// <summary>
    /// "lucro" and "lucro de hoje" start the same way. That makes "luc" ambiguous and lets the
    /// longer alias win. With no workspace given, the file index is empty.
    /// </summary>
    private static CursorCommandResolver Resolver(string? workspace = null)
    {
        var catalog = new CursorSkillCatalog();
        catalog.AddAlias("lucro", "lucro");
        catalog.AddAlias("lucro de hoje", "lucro-de-hoje");
        catalog.AddAlias("deploy", "deploy");
        var files = new WorkspaceFileIndex();
        files.Reload(workspace);
        return new CursorCommandResolver(catalog, files);
    }

    /// <summary>
    /// main.cs and main_test.cs start the same way, for the ambiguity test. The files under .git
    /// and bin are there to be skipped.
    /// </summary>
    private static string Workspace()
    {
        var root = Wait.TempFolder();
        Directory.CreateDirectory(Path.Combine(root, "src"));
        Directory.CreateDirectory(Path.Combine(root, ".git"));
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        File.WriteAllText(Path.Combine(root, "README.md"), "");
        File.WriteAllText(Path.Combine(root, "src", "main.cs"), "");
        File.WriteAllText(Path.Combine(root, "src", "main_test.cs"), "");
        File.WriteAllText(Path.Combine(root, ".git", "config"), "");
        File.WriteAllText(Path.Combine(root, "bin", "app.dll"), "");
        return root;
    }

    [Fact]
    public void TheResolverTurnsEachShapeIntoItsInjection()
    {
        var resolver = Resolver(Workspace());

        // The token comes first and the rest of the sentence second. A third value, when present,
        // holds the words spoken before the token, such as "open" or "please". The comma after
        // "/fix" is dropped, and an @ path is kept as spoken even though src/a.cs does not exist.
        Assert.Equal(new CursorCommandInjection("/fix", "the bug"), resolver.Resolve("/fix, the bug").Injection);
        Assert.Equal(new CursorCommandInjection("@src/a.cs", "now", "open"), resolver.Resolve("open @src/a.cs now").Injection);
        // The cue word "skill" is dropped, and the longest alias, "lucro de hoje", wins over
        // "lucro".
        Assert.Equal(new CursorCommandInjection("/lucro-de-hoje", "agora", "run"), resolver.Resolve("run skill lucro de hoje agora").Injection);
        Assert.Equal(new CursorCommandInjection("@README.md", "please"), resolver.Resolve("file readme please").Injection);
        // "arroba" acts as a file cue, and "main" picks src/main.cs over src/main_test.cs.
        Assert.Equal(new CursorCommandInjection("@src/main.cs", ""), resolver.Resolve("arroba main").Injection);
        Assert.Equal(new CursorCommandInjection("/deploy", "now", "please"), resolver.Resolve("please deploy now").Injection);
        Assert.Equal(new CursorCommandInjection("@", "", "", false), resolver.Resolve("arroba").Injection);
        // A sentence that merely contains "at", or ends in "file", stays prose. A bare "skill"
        // below gets a message instead.
        Assert.Equal(CursorResolutionStatus.NotACommand, resolver.Resolve("just a sentence").Status);
        Assert.Equal(CursorResolutionStatus.NotACommand, resolver.Resolve("meet me at the office").Status);
        Assert.Equal(CursorResolutionStatus.NotACommand, resolver.Resolve("what is that file").Status);
    }

    [Fact]
    public void TheResolverExplainsWhatItCannotResolve()
    {
        var resolver = Resolver(Workspace());

        var ambiguousSkill = resolver.Resolve("skill luc");
        var ambiguousFile = resolver.Resolve("file mai");
        var bareSkill = resolver.Resolve("skill");
        // With no workspace, a file phrase is Unresolved rather than typed.
        var noWorkspace = Resolver().Resolve("file readme");

        Assert.Equal(CursorResolutionStatus.Ambiguous, ambiguousSkill.Status);
        Assert.Equal("Skill 'luc' matches more than one command.", ambiguousSkill.Message);
        Assert.Equal(CursorResolutionStatus.Ambiguous, ambiguousFile.Status);
        Assert.Equal("Say a skill name after the Cursor cue.", bareSkill.Message);
        Assert.Equal(CursorResolutionStatus.Unresolved, noWorkspace.Status);
        Assert.EndsWith("No Cursor workspace folder is known.", noWorkspace.Message);
    }

    [Fact]
    public void TheFileIndexPassesOverHiddenFoldersAndBuildOutput()
    {
        var files = new WorkspaceFileIndex();
        files.Reload(Workspace());

        // config sits under .git and app.dll under bin, so neither is indexed. A spoken space
        // matches the underscore in main_test.cs.
        Assert.Equal(CatalogMatchStatus.NoMatch, files.ResolveFile("config").Status);
        Assert.Equal(CatalogMatchStatus.NoMatch, files.ResolveFile("app").Status);
        Assert.Equal("@src/main_test.cs", files.ResolveFile("main test").Token);
        Assert.Null(files.LastError);

        // Reloading with a folder that does not exist sets LastError.
        files.Reload(Path.Combine(Path.GetTempPath(), "murmur-missing-" + Guid.NewGuid()));
        Assert.Contains("does not exist", files.LastError);
    }

    [Fact]
    public void TheCatalogLoadsAliasesCuesAndSkillFolders()
    {
        var root = Wait.TempFolder();
        var aliases = Path.Combine(root, "cursor-skills.json");
        File.WriteAllText(aliases, """{"aliases":{"Lucro de Hoje":"/lucro-de-hoje"},"skillCues":["run"],"fileCues":["open"]}""");
        Directory.CreateDirectory(Path.Combine(root, ".cursor", "skills", "review-pr"));
        File.WriteAllText(Path.Combine(root, ".cursor", "skills", "review-pr", "SKILL.md"), "");
        Directory.CreateDirectory(Path.Combine(root, ".cursor", "skills", "notes"));
        var catalog = new CursorSkillCatalog();

        catalog.Reload(aliases, root);

        Assert.Equal("/lucro-de-hoje", catalog.ResolveSkillTokenExact("lucrodehoje"));
        // A skill folder becomes a skill only when it holds SKILL.md: review-pr does, and notes
        // does not.
        Assert.Equal("/review-pr", catalog.ResolveSkillToken("review pr"));
        Assert.Null(catalog.ResolveSkillToken("notes"));
        Assert.Equal(["run"], catalog.SkillCues);
        Assert.Equal(["open"], catalog.FileCues);

        // A broken alias file sets LastError instead of throwing.
        File.WriteAllText(aliases, "{ broken");
        catalog.Reload(aliases, null);
        Assert.StartsWith("Could not load Cursor aliases", catalog.LastError);
    }
}
