/// <summary>
/// Exposes one hard-coded timestamp value through a static field.
/// </summary>
internal static class AssemblyBuildDate
{
    internal static System.DateTime BuildTimestamp = new System.DateTime(2017, 1, 12, 14, 16, 14);
}
