/*
 * Checks how NativeOffice converts JSON into values passed to COM. It also checks how NativeOffice
 * compares values read back from COM against JSON within a numeric tolerance, and that a failing
 * property read comes back as the original COMException. Each test parses a JSON literal with Json
 * and calls one static NativeOffice method directly.
 */
using System.Text.Json;
using NorraLio.Office.Documents;
using Xunit;

namespace NorraLio.Tests.Word;

public class NativeOfficeTests
{
    static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Theory]
    [InlineData("3", 3)]
    [InlineData("10.5", 10.5)]
    [InlineData("true", true)]
    [InlineData("false", false)]
    [InlineData("\"MS 明朝\"", "MS 明朝")]
    [InlineData("null", null)]
    public void Value_turns_json_into_com_arguments(string json, object? expected)
    {
        var value = NativeOffice.Value(Json(json));
        Assert.Equal(expected, value);
        // Compares the runtime type as well as the value, so "3" must come back as an int, "10.5"
        // as a double and "null" as null.
        Assert.Equal(expected?.GetType(), value?.GetType());
    }

    [Fact]
    public void Value_refuses_objects_and_arrays() =>
        Assert.Throws<InvalidDataException>(() => NativeOffice.Value(Json("[1]")));

    /// <summary>
    /// A float 10.5 matches 10.51 within .02 but not 10.53, which is .03 away. Booleans and
    /// integers compare across kinds: true matches -1, -1 matches true and 0 matches false, but
    /// 9999999 does not match true. Strings must match whole, and an empty string does not match
    /// null, nor does null match 0.
    /// </summary>
    [Theory]
    [InlineData(10.5f, "10.51", .02, true)]
    [InlineData(10.5f, "10.53", .02, false)]
    [InlineData(true, "-1", .01, true)]
    [InlineData(-1, "true", .01, true)]
    [InlineData(0, "false", .01, true)]
    [InlineData(9999999, "true", .01, false)]
    [InlineData(false, "true", .01, false)]
    [InlineData("游明朝", "\"游明朝\"", .01, true)]
    [InlineData("游明朝 Light", "\"游明朝\"", .01, false)]
    [InlineData(null, "null", .01, true)]
    [InlineData("", "null", .01, false)]
    [InlineData(null, "0", .01, false)]
    public void Equal_compares_com_values_with_expected_json(object? actual, string expected, double tolerance, bool equal) =>
        Assert.Equal(equal, NativeOffice.Equal(actual, Json(expected), tolerance));

    [Fact]
    public void Equal_treats_dbnull_as_null() => Assert.True(NativeOffice.Equal(DBNull.Value, Json("null"), .01));

    /// <summary>
    /// The Bold getter always throws a COMException with a fixed HResult, standing in for an Office
    /// object that fails a property read.
    /// </summary>
    public class BusyFont { public object Bold => throw new System.Runtime.InteropServices.COMException("busy", unchecked((int)0x8001010A)); }

    /// <summary>
    /// The exception reaching the caller must be the COMException itself with the same HResult, not
    /// a wrapper around it.
    /// </summary>
    [Fact]
    public void Get_rethrows_the_com_error_of_a_property() =>
        Assert.Equal(unchecked((int)0x8001010A), Assert.Throws<System.Runtime.InteropServices.COMException>(() => NativeOffice.Get(new BusyFont(), "Bold")).HResult);
}
