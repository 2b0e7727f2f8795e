/// <summary>
/// Holds two internal constant version strings and contains no executable code.
/// </summary>
internal class MelviZaAPI_ProcessedByFody
{
    internal const string FodyVersion = "6.9.3.0";
    internal const string PropertyChanged = "4.1.0.0";
}
