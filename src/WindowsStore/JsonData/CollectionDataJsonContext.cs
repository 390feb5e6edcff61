namespace MiraLor.WindowsStore.JsonData
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MiraLor.WindowsStore.JsonData.CollectionDataJson))]
    internal partial class CollectionDataJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
