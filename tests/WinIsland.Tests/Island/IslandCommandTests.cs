/*
 * IslandCommand.Parse turns one pipe line into a command: a JSON object (field names may start
 * with a capital letter) or, for anything else, the "title|message" text form.
 */
using WinIsland.Models;

namespace WinIsland.Tests.Island;

public class IslandCommandTests
{
    /// <summary>
    /// The action word is matched regardless of case ("COLLAPSE" gives Collapse). An unknown word
    /// ("dance") or a non-string action (7) does not fail the parse; it falls back to Notify.
    /// </summary>
    [Theory]
    [InlineData("""{"action":"show"}""", IslandCommandAction.Show)]
    [InlineData("""{"Action":"COLLAPSE"}""", IslandCommandAction.Collapse)]
    [InlineData("""{"action":"timer"}""", IslandCommandAction.Timer)]
    [InlineData("""{"action":"shelf"}""", IslandCommandAction.Shelf)]
    [InlineData("""{"action":"progress"}""", IslandCommandAction.Progress)]
    [InlineData("""{"action":"usage"}""", IslandCommandAction.Usage)]
    [InlineData("""{"action":"dance"}""", IslandCommandAction.Notify)]
    [InlineData("""{"action":7,"title":"x"}""", IslandCommandAction.Notify)]
    public void Json_ActionWordPicksTheCommand(string line, IslandCommandAction expected)
    {
        Assert.Equal(expected, IslandCommand.Parse(line)!.Action);
    }

    [Fact]
    public void Json_CapitalisedFieldsFillTheCommand()
    {
        // Kind is lower-cased ("WARN" becomes "warn"). Pane 2.7 becomes 2, so it is truncated
        // rather than rounded. Files keeps only non-blank strings, so " " and the number 3 are
        // dropped and "/a", "/b" stay in order.
        var command = IslandCommand.Parse(
            """ {"Title":"Build","Message":"done","App":"CI","Kind":"WARN","Minutes":2.5,"Seconds":12,"Pane":2.7,"Files":["/a"," ",3,"/b"]} """)!;

        Assert.Equal(("Build", "done", "CI", "warn"), (command.Title, command.Message, command.App, command.Kind));
        Assert.Equal((2.5, 12.0, (int?)2), (command.Minutes, command.Seconds, command.Pane));
        Assert.Equal(["/a", "/b"], command.Files);
    }

    /// <summary>
    /// The line is split at the first pipe only, so "Build|done|ok" keeps "done|ok" as the message.
    /// Both parts are trimmed, and a line with no pipe gets an empty message. A line that starts
    /// with "{" but is not valid JSON falls back to this text form: "{broken " becomes "{broken"
    /// and " json" becomes "json".
    /// </summary>
    [Theory]
    [InlineData("Build|done|ok", "Build", "done|ok")]
    [InlineData("  Hello  ", "Hello", "")]
    [InlineData("{broken | json", "{broken", "json")]
    public void Text_TitleBarMessageBecomesANotification(string line, string title, string message)
    {
        var command = IslandCommand.Parse(line)!;

        Assert.Equal((IslandCommandAction.Notify, title, message), (command.Action, command.Title, command.Message));
    }

    [Theory]
    [InlineData(45, 0.45)]
    [InlineData(0.45, 0.45)]
    [InlineData(250, 1)]
    public void Json_ProgressAboveOneIsAPercentage(double sent, double expected)
    {
        // Values above 1 are divided by 100 and capped at 1: 45 gives 0.45, 250 gives 2.5 and is
        // capped to 1, and 0.45 is kept. The precision of 6 absorbs floating-point error from the
        // division. The $$ raw string keeps single braces as literal JSON.
        Assert.Equal(expected, IslandCommand.Parse($$"""{"action":"progress","progress":{{sent}}}""")!.Progress, 6);
    }

    [Fact]
    public void Json_UsagePushCarriesItsFields()
    {
        // "name" fills ProviderName and the capitalised "Label" still binds. UsedPercent is
        // derived from used over limit: 30 / 120 = 25.
        var command = IslandCommand.Parse(
            """{"action":"usage","provider":"deepseek","name":"DeepSeek","Label":"余额","used":30,"limit":120,"Balance":12.5,"currency":"CNY","resetAt":"2030-01-01T08:00:00+08:00"}""")!;

        Assert.Equal(("deepseek", "DeepSeek", "余额", "CNY"), (command.Provider, command.ProviderName, command.Label, command.Currency));
        Assert.Equal((30.0, 120.0, 12.5, (double?)25), (command.Used, command.Limit, command.Balance, command.UsedPercent));
        // 08:00 at +08:00 is the same instant as midnight UTC, and DateTimeOffset equality
        // compares instants.
        Assert.Equal(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero), command.ResetAt);
    }

    /// <summary>
    /// A limit takes precedence over percent: 150 / 100 gives 150, capped to 100, and percent 10 is
    /// ignored. Without a limit, a percent of 1 or less is read as a fraction (0.3 gives 30). With
    /// neither field the result is null.
    /// </summary>
    [Theory]
    [InlineData("""{"used":150,"limit":100,"percent":10}""", 100.0)]
    [InlineData("""{"used":5,"percent":0.3}""", 30.0)]
    [InlineData("""{"percent":50}""", 50.0)]
    [InlineData("""{"used":5}""", null)]
    public void Json_UsagePercentComesFromLimitElsePercent(string fields, double? expected)
    {
        // Inserting at index 1 places the action field right after the opening brace, so every
        // case is parsed as a usage command.
        var command = IslandCommand.Parse(fields.Insert(1, "\"action\":\"usage\","))!;

        Assert.Equal(expected, command.UsedPercent);
    }
}
