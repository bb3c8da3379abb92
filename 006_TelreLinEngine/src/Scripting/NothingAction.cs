namespace TelreLin.Engine.Scripting;

/// <summary>
/// Used for code-blocks. That has an additional <see cref="Break"/> attribute
/// that can be used to halt execution when the block has been executed.
/// </summary>
public sealed class NothingAction : ScriptAction
{
    public string TutorialName { get; set; } = "";

    public string StepName { get; set; } = "";

    public string Message { get; set; } = "";

    public string EntityPos { get; set; } = "";

    public string CounterName { get; set; } = "";

    public bool Break { get; set; } = false;

    /// <summary>
    /// Executing this changes nothing; the properties, Break among them, only carry data.
    /// </summary>
    protected override void Execute()
    {
    }
}
