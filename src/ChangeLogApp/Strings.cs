namespace ChangeLogApp;

/// <summary>
/// Plain stand-in: these calls hide the program's own strings, whose text is not in this
/// repository. Each returns a neutral placeholder, different from the others ignoring case.
/// </summary>
public static class Strings
{
    public static string x() => "Type 1";
    public static string Y() => "Type 2";
    public static string y() => "Type 3";
    public static string Z() => "Type 4";
}
