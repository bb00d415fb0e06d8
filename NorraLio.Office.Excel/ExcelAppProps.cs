/*
 * Reads and writes a fixed set of Excel application settings by string key through late-bound COM
 * calls, converting between JSON values and the object model. Get and Set accept the same keys,
 * and calculation mode travels as a name rather than Excel's numeric constant.
 */
using System;
using System.Text.Json;

namespace NorraLio.Office.Excel;

public static class ExcelAppProps
{
  /// <summary>
  /// A calculation code outside the three known constants is returned as its number in text, for
  /// example 3 becomes "3", which Set then rejects.
  /// </summary>
  public static object? Get(dynamic app, string prop) => prop switch
  {
    "autoRecoverEnabled" => (bool)app.AutoRecover.Enabled,
    "autoRecoverMinutes" => (int)app.AutoRecover.Time,
    "calculation" => (int)app.Calculation switch
    {
      -4135 => "manual",
      -4105 => "automatic",
      2 => "semiautomatic",
      var v => v.ToString()
    },
    "calculateBeforeSave" => (bool)app.CalculateBeforeSave,
    "errorCheck.numberAsText" => (bool)app.ErrorCheckingOptions.NumberAsText,
    "errorCheck.backgroundChecking" => (bool)app.ErrorCheckingOptions.BackgroundChecking,
    _ => throw new NotSupportedException("未対応の設定: " + prop),
  };

  /// <summary>
  /// GetBoolean, GetInt32 and GetString throw InvalidOperationException when the JSON kind does not
  /// match the key.
  /// </summary>
  public static void Set(dynamic app, string prop, JsonElement value)
  {
    switch (prop)
    {
      case "autoRecoverEnabled":
        app.AutoRecover.Enabled = value.GetBoolean();
        break;
      case "autoRecoverMinutes":
        app.AutoRecover.Time = value.GetInt32();
        break;
      case "calculation":
        // A JSON null gives a null string, which falls to the throwing arm.
        app.Calculation = value.GetString() switch
        {
          "manual" => -4135,
          "automatic" => -4105,
          "semiautomatic" => 2,
          var s => throw new NotSupportedException("calculation: " + s),
        };
        break;
      case "calculateBeforeSave":
        app.CalculateBeforeSave = value.GetBoolean();
        break;
      case "errorCheck.numberAsText":
        app.ErrorCheckingOptions.NumberAsText = value.GetBoolean();
        break;
      case "errorCheck.backgroundChecking":
        app.ErrorCheckingOptions.BackgroundChecking = value.GetBoolean();
        break;
      default:
        throw new NotSupportedException("未対応の設定: " + prop);
    }
  }
}
