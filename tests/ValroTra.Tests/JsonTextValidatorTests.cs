/*
 * Checks that JsonTextValidator.Validate refuses null and a trailing comma and accepts strict
 * JSON.
 */
using Newtonsoft.Json;
using ValroTra.Utilities;

namespace ValroTra.Tests;

public class JsonTextValidatorTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("[1,]")]
    public void Validate_RejectsWhatRfcJsonLacks(string? json)
    {
        // Both rows throw some JsonException subtype.
        Assert.ThrowsAny<JsonException>(() => JsonTextValidator.Validate(json));
    }

    [Fact]
    public void Validate_AcceptsStrictJson()
    {
        JsonTextValidator.Validate("{\"Items\":[1,2.5e3,\"x\",true,null]}");
    }
}
