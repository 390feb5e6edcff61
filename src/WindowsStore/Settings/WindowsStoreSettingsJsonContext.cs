using MiraLor.Settings.UWP;

namespace MiraLor.WindowsStore.Settings;

[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<PurchaseInfoSettings>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.HashSet<string>))]
internal partial class WindowsStoreSettingsJsonContext : System.Text.Json.Serialization.JsonSerializerContext
{
}
