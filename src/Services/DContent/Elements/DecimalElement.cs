using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

using IxlaVo.AspNetCore.Services.DContent.Rules;

using Newtonsoft.Json;

namespace IxlaVo.AspNetCore.Services.DContent.Elements
{
  /// <summary>
  /// Представляет элемент контента, содержащий значение типа decimal.
  /// </summary>
  public class DecimalElement : BaseElement
  {
    /// <summary>
    /// Получает название типа элемента контента.
    /// </summary>
    public override string Name => "decimal";

    /// <summary>
    /// Коллекция названий аргументов элемента контента.
    /// </summary>
    public override IEnumerable<string> ArgumentNames => _args;

    /// <summary>
    /// Order matters: New reads positional args in this same order, so index 0 is required, 1 is
    /// min-value and 2 is max-value.
    /// </summary>
    private IEnumerable<string> _args = ["required", "min-value", "max-value"];

    /// <summary>
    /// Возвращает содержащиеся аргументы элемента контента в сериализованном виде.
    /// </summary>
    public override string SerializedArgs => JsonConvert.SerializeObject(Args);

    /// <summary>
    /// Создает и возвращает новый экземпляр класса <see cref="DecimalElement"/> с указанными значениями и аргументами.
    /// </summary>
    /// <param name="value">Значение элемента контента.</param>
    /// <param name="args">Аргументы элемента контента.</param>
    /// <returns>Новый элемент контента, содержащий указанное значение и аргументы.</returns>
    public override BaseElement New(string value, IEnumerable<Arg> args)
    {
      // Fewer than three args is treated as none, so the element falls back to EmptyArgs and every
      // rule takes its default value.
      if (args is null || args.Count() < 3)
      {
        args = EmptyArgs();
      }

      List<Arg> lstArgs = [];

      // Args are read by position, not by name, so callers must pass required, min-value and
      // max-value in that order; incoming names are ignored and rewritten.
      lstArgs.Add(new Arg { Name = "required", Value = args.ElementAt(0).Value });
      lstArgs.Add(new Arg { Name = "min-value", Value = args.ElementAt(1).Value });
      lstArgs.Add(new Arg { Name = "max-value", Value = args.ElementAt(2).Value });

      return new DecimalElement { Value = value, Args = lstArgs };
    }

    /// <summary>
    /// Создает и возвращает новый экземпляр класса <see cref="DecimalElement"/> с указанным значением и сериализованными аргументами.
    /// </summary>
    /// <param name="value">Значение элемента контента.</param>
    /// <param name="serializedArgs">Сериализованные аргументы элемента контента.</param>
    /// <returns>Новый элемент контента, содержащий указанное значение и аргументы.</returns>
    public override BaseElement New(string value, string serializedArgs)
    {
      // Stored args are taken as they are, with no count or order check, so Validate must cope
      // with any subset of names.
      var args = JsonConvert.DeserializeObject<IEnumerable<Arg>>(serializedArgs);
      return new DecimalElement { Value = value, Args = args };
    }

    /// <summary>
    /// Выполняет проверку текущего элемента контента на соответствие правилам валидации.
    /// </summary>
    /// <returns>Признак результата проверки.</returns>
    public override bool Validate()
    {
      bool result;

      // The format check runs first and returns at once, so a malformed value reports "Invalid
      // value" and no other rule runs. Empty or null Value passes here and is left to "required".
      // Dots become commas before parsing, so "1.5" parses as a comma-decimal number under a
      // culture that uses a comma.
      if (!string.IsNullOrEmpty(Value) && !decimal.TryParse(Value.Replace(".", ","), out var value))
      {
        ValidationMessage = Localizer["Invalid value"];
        return false;
      }

      result = true;

      // Every rule runs with no early exit, so when several fail, ValidationMessage holds the
      // message of the last failing arg.
      foreach (var arg in Args)
      {
        switch (arg.Name)
        {
          case "required":
            if (arg.Value == "true" && string.IsNullOrEmpty(Value))
            {
              result = false;
              ValidationMessage = Localizer["Required"];
            }
            break;

          case "min-value":
            // An empty value, or an empty or unparsable limit, skips the rule; continue moves on to
            // the next arg.
            if (string.IsNullOrEmpty(Value) || string.IsNullOrEmpty(arg.Value) || !decimal.TryParse(arg.Value, out var minValue))
            {
              continue;
            }

            decimal numValue = decimal.MinValue;
            // A value that fails as written is parsed with the dot-to-comma swap, as the first check
            // does.
            if (decimal.TryParse(Value, out numValue) || decimal.TryParse(Value.Replace(".", ","), out numValue))
            {
              if (numValue < minValue)
              {
                result = false;
                ValidationMessage = Localizer["Value too low"];
              }
            }
            else
            {
              result = false;
              ValidationMessage = Localizer["Invalid value"];
            }
            break;

          case "max-value":
            if (string.IsNullOrEmpty(Value) || string.IsNullOrEmpty(arg.Value) || !decimal.TryParse(arg.Value, out var maxValue))
            {
              continue;
            }

            decimal num2Value = decimal.MaxValue;
            // Same as min-value.
            if (decimal.TryParse(Value, out num2Value) || decimal.TryParse(Value.Replace(".", ","), out num2Value))
            {
              if (num2Value > maxValue)
              {
                result = false;
                ValidationMessage = Localizer["Value too high"];
              }
            }
            else
            {
              result = false;
              ValidationMessage = Localizer["Invalid value"];
            }
            break;
        }
      }
      return result;
    }

    /// <summary>
    /// Возвращает представление логической операции над значением текущего элемента контента.
    /// </summary>
    /// <param name="fieldname">Название поля элемента контента для использования в логической операции.</param>
    /// <param name="filter">Тип параметра, указанного в логическом правиле.</param>
    /// <param name="value">Значение параметра, указанного в логическом правиле.</param>
    /// <returns>Фрагмент SQL-выражения, представляющий собой логическую операцию над значением элемента контента.</returns>
    public override string FilterValue(string fieldname, FilterType filter, string value)
    {
      string str = "";
      // The value is escaped before it is concatenated into a quoted literal. The field name is
      // inserted as it is.
      value = EscapeSqlValue(value);

      switch (filter)
      {
        case FilterType.IS_EQUAL_TO:
          // Both sides swap commas for dots before CONVERT, so "12,50" and "12.50" compare as the
          // same number. DECIMAL(18,2) rounds to two places, so 1.004 equals 1.00.
          str = "CONVERT(REPLACE(" + fieldname + ",',','.'), DECIMAL(18,2)) = CONVERT(REPLACE('" + value + "',',','.'), DECIMAL(18,2))";
          break;
        case FilterType.IS_NOT_EQUAL_TO:
          str = "CONVERT(REPLACE(" + fieldname + ",',','.'), DECIMAL(18,2)) <> CONVERT(REPLACE('" + value + "',',','.'), DECIMAL(18,2))";
          break;
        case FilterType.IS_LESS_THAN:
          str = "CONVERT(REPLACE(" + fieldname + ",',','.'), DECIMAL(18,2)) < CONVERT(REPLACE('" + value + "',',','.'), DECIMAL(18,2))";
          break;
        case FilterType.IS_LESS_THAN_OR_EQUAL_TO:
          str = "CONVERT(REPLACE(" + fieldname + ",',','.'), DECIMAL(18,2)) <= CONVERT(REPLACE('" + value + "',',','.'), DECIMAL(18,2))";
          break;
        case FilterType.IS_GREATER_THAN:
          str = "CONVERT(REPLACE(" + fieldname + ",',','.'), DECIMAL(18,2)) > CONVERT(REPLACE('" + value + "',',','.'), DECIMAL(18,2))";
          break;
        case FilterType.IS_GREATER_THAN_OR_EQUAL_TO:
          str = "CONVERT(REPLACE(" + fieldname + ",',','.'), DECIMAL(18,2)) >= CONVERT(REPLACE('" + value + "',',','.'), DECIMAL(18,2))";
          break;
        case FilterType.CONTAINS:
          // For numbers, contains, begins-with and ends-with map to equality checks, not to
          // substring matches.
          str = "CONVERT(REPLACE(" + fieldname + ",',','.'), DECIMAL(18,2)) = CONVERT(REPLACE('" + value + "',',','.'), DECIMAL(18,2))";
          break;
        case FilterType.DOES_NOT_CONTAIN:
          str = "CONVERT(REPLACE(" + fieldname + ",',','.'), DECIMAL(18,2)) <> CONVERT(REPLACE('" + value + "',',','.'), DECIMAL(18,2))";
          break;
        case FilterType.BEGIN_WITH:
          // Only this case uses DECIMAL(18,0), so it compares values rounded to whole numbers: 3.4
          // matches 3.
          str = "CONVERT(REPLACE(" + fieldname + ",',','.'), DECIMAL(18,0)) = CONVERT(REPLACE('" + value + "',',','.'), DECIMAL(18,0))";
          break;
        case FilterType.END_WITH:
          str = "CONVERT(REPLACE(" + fieldname + ",',','.'), DECIMAL(18,2)) = CONVERT(REPLACE('" + value + "',',','.'), DECIMAL(18,2))";
          break;
        case FilterType.IS_NULL:
          str = fieldname + " IS NULL";
          break;
        case FilterType.IS_NOT_NULL:
          str = fieldname + " IS NOT NULL";
          break;
        case FilterType.IS_EMPTY:
          str = fieldname + " = ''";
          break;
        case FilterType.IS_NOT_EMPTY:
          str = fieldname + " <> ''";
          break;
      }

      return str;
    }

    /// <summary>
    /// Возвращает SQL-выражение для сортировки значения элемента контента (содержит указанное название поля).
    /// </summary>
    /// <param name="fieldname">Название поля элемента контента.</param>
    /// <returns>SQL-выражение для сортировки значения элемента контента.</returns>
    public override string OrderValue(string fieldname)
    {
      // The sort expression is prefixed with "ids.", so the query must give the content table the
      // alias ids.
      return "CONVERT(REPLACE(IF(ids." + fieldname + " IS NULL, '0', ids." + fieldname + "),',','.'), DECIMAL(18,2))";
    }

    /// <summary>
    /// Экранирует значение для безопасной подстановки в строковый литерал SQL.
    /// </summary>
    /// <param name="value">Исходное значение.</param>
    /// <returns>Экранированное значение.</returns>
    private static string EscapeSqlValue(string value)
    {
      // Backslashes are doubled first; if quotes were handled first, the backslashes added for
      // them would be doubled too. Null passes through as null.
      return value?.Replace("\\", "\\\\").Replace("'", "''");
    }
  }
}
