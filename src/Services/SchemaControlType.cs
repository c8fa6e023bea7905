/*
 * The value kinds a schema field control can take, ending with Unsupported.
 */
namespace Bellenor.Umbraco.SEO.Services;

public enum SchemaControlType
{
    Text,
    Number,
    Integer,
    Boolean,
    Date,
    DateTime,
    Url,
    Enum,
    NestedStructuredValue,
    Unsupported,
}
