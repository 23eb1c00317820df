using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>Swiss layouts: one big swiss, or mini-swiss groups and a playoff on the leaders.</summary>
public enum SwissLayout
{
    Linear = 0,
    TopCut = 1,
}

/// <summary>A tournament's format: its stages in play order.</summary>
public class TournamentSchema
{
    /// <summary>For a swiss when no stages are given.</summary>
    public SwissLayout Layout { get; set; }
    public List<SchemaStage> Stages { get; set; } = new();
}

/// <summary>One stage of a format.</summary>
public class SchemaStage
{
    public TournamentStage Stage { get; set; }
    /// <summary>Sets a player needs to win a match of this stage; null: from the tournament's sets in match.</summary>
    public byte? SetsToWin { get; set; }
    /// <summary>Swiss rounds; null: enough to find a winner.</summary>
    public int? Rounds { get; set; }
    /// <summary>Players per group (Groups, or Swiss groups); null: one group.</summary>
    public int? GroupSize { get; set; }
    /// <summary>Players each group sends to the next stage.</summary>
    public int? Advance { get; set; }
    /// <summary>Playoff: a match for the third place.</summary>
    public bool ThirdPlace { get; set; } = true;
}

public static class SchemaCalculator
{
    /// <summary>The default format of a tournament type.</summary>
    public static TournamentSchema DefaultSchemaFor(TournamentType type, int setsInMatch) =>
        Normalize(type, null, setsInMatch);

    /// <summary>
    /// The stages of a schema that fit the type, with their sets to win: a round robin plays groups, then optionally a
    /// playoff or a final group; a swiss plays swiss rounds (in groups for TopCut), then optionally a playoff; an
    /// elimination is one playoff. Without fitting stages the type's default is used.
    /// </summary>
    public static TournamentSchema Normalize(TournamentType type, TournamentSchema? schema, int setsInMatch)
    {
        byte toWin = (byte)Math.Clamp((setsInMatch + 1) / 2, 1, 5);
        var first = type switch
        {
            TournamentType.Swiss => TournamentStage.Swiss,
            TournamentType.SingleElimination => TournamentStage.Playoff,
            _ => TournamentStage.Groups,
        };
        var stages = (schema?.Stages ?? new()).ToList();
        bool fits = stages.Count > 0 && stages[0].Stage == first && stages.Skip(1).All(s => s.Stage is TournamentStage.Playoff
            or TournamentStage.FinalGroup && first != TournamentStage.Playoff) && stages.Count <= 2;
        if (!fits)
        {
            stages = [new SchemaStage { Stage = first }];
            if (type == TournamentType.Swiss && schema?.Layout == SwissLayout.TopCut)
            {
                stages[0].GroupSize = 8;
                stages[0].Advance = 2;
                stages.Add(new SchemaStage { Stage = TournamentStage.Playoff });
            }
        }
        foreach (var stage in stages)
        {
            stage.SetsToWin = (byte)Math.Clamp((int)(stage.SetsToWin ?? toWin), 1, 5);
        }
        return new TournamentSchema { Layout = schema?.Layout ?? SwissLayout.Linear, Stages = stages };
    }

    /// <summary>The draw part of a stage's matches.</summary>
    public static bool IsOfStage(BracketKind bracket, TournamentStage stage) => StageOf(bracket) == stage;

    public static TournamentStage StageOf(BracketKind bracket) => bracket switch
    {
        BracketKind.Swiss => TournamentStage.Swiss,
        BracketKind.Playoff or BracketKind.ThirdPlace => TournamentStage.Playoff,
        BracketKind.FinalGroup => TournamentStage.FinalGroup,
        _ => TournamentStage.Groups,
    };
}
