namespace Lordalin.Services;

/// <summary>
/// One GPO setting of a GPO scan run, as kept in the GpoSettingEntry table
/// (GpoName, GpoDomain, Scope, Category, SettingName, Value, KeyPath).
/// </summary>
public sealed class GpoSettingRecord
{
    public GpoSettingRecord() { }

    public GpoSettingRecord(string gpoName, string gpoDomain, string scope, string category,
                            string settingName, string value, string keyPath)
    {
        GpoName = gpoName; GpoDomain = gpoDomain; Scope = scope; Category = category;
        SettingName = settingName; Value = value; KeyPath = keyPath;
    }

    public string GpoName       { get; set; } = "";
    public string GpoGuid       { get; set; } = "";
    public string GpoDomain     { get; set; } = "";
    public string Scope         { get; set; } = "";
    public string Category      { get; set; } = "";
    public string CategoryName  { get; set; } = "";
    public string SettingName   { get; set; } = "";
    public string Value         { get; set; } = "";
    public string KeyPath       { get; set; } = "";
    public string DataType      { get; set; } = "";
    public string HumanReadable { get; set; } = "";
    public byte[]? RawData      { get; set; }
    public Microsoft.Win32.RegistryValueKind ValueKind { get; set; } = Microsoft.Win32.RegistryValueKind.String;
}
