/*
 * Fixed identity constants for this edition, read by code that several editions share.
 */
namespace AlnoTec;

// Compile-time product identity for shared workflow code.
internal static class Edition
{
    internal const string Id = "AlnoTec";
    internal const string Name = "AlnoTec";
    internal const string ReadyVariable = "ALNOTEC_UPDATE_READY";
    internal const string UpdateFormat = "AlnoTec/windows-x64/stable/1";
    internal const string ApplicationFile = "AlnoTec.exe";
    internal const string SetupFile = "AlnoTec-Setup.exe";
    internal const string InstancePrefix = "Local\\AlnoTec-";

    /// <summary>
    /// This edition reports itself as not Pro.
    /// </summary>
    internal static bool IsPro => false;
}
