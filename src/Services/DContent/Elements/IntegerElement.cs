using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

using IxlaVo.AspNetCore.Services.DContent.Rules;

using Newtonsoft.Json;

namespace IxlaVo.AspNetCore.Services.DContent.Elements
{
  /// <summary>
  /// Представляет элемент контента, содержащий значение типа integer.
  /// </summary>
  public class IntegerElement : BaseElement
  {
    /// <summary>
    /// Получает название типа элемента контента.
    /// </summary>
    public override string Name => "integer";

    /// <summary>
    /// Коллекция названий аргументов элемента контента.
    /// </summary>
    public override IEnumerable<string> ArgumentNames => _args;

    /// <summary>
    /// Order matters: New maps indexes 0, 1 and 2 to required, min-value and max-value.
    /// </summary>
    private IEnumerable<string> _args = new string[] { "required", "min-value", "max-value" };

    /// <summary>
    /// Возвращает содержащиеся аргументы элемента контента в сериализованном виде.
    /// </summary>
    public override string SerializedArgs => JsonConvert.SerializeObject(Args);

    /// <summary>
    /// Создает и возвращает новый экземпляр класса <see cref="IntegerElement"/> с указанными значениями и аргументами.
    /// </summary>
    /// <param name="value">Значение элемента контента.</param>
    /// <param name="args">Аргументы элемента контента.</param>
    /// <returns>Новый элемент контента, содержащий указанное значение и аргументы.</returns>
    public override BaseElement New(string value, IEnumerable<Arg> args)
    {
      // Fewer than three args means defaults from EmptyArgs; args are then read by position.
      if (args is null || args.Count() < 3)
      {
                args = EmptyArgs();
      }

      List<Arg> lstArgs = [];

      lstArgs.Add(new Arg { Name = "required", Value = args.ElementAt(0).Value });
      lstArgs.Add(new Arg { Name = "min-value", Value = args.ElementAt(1).Value });
      lstArgs.Add(new Arg { Name = "max-value", Value = args.ElementAt(2).Value });

      return new IntegerElement { Value = value, Args = lstArgs };
    }

    /// <summary>
    /// Создает и возвращает новый экземпляр класса <see cref="IntegerElement"/> с указанным значением и сериализованными аргументами.
    /// </summary>
    /// <param name="value">Значение элемента контента.</param>
    /// <param name="serializedArgs">Сериализованные аргументы элемента контента.</param>
    /// <returns>Новый элемент контента, содержащий указанное значение и аргументы.</returns>
    public override BaseElement New(string value, string serializedArgs)
    {
      // Stored args are not normalized; Validate matches them by name.
      var args = JsonConvert.DeserializeObject<IEnumerable<Arg>>(serializedArgs);
      return new IntegerElement { Value = value, Args = args };
    }

    /// <summary>
    /// Выполняет проверку текущего элемента контента на соответствие правилам валидации.
    /// </summary>
    /// <returns>Признак результата проверки.</returns>
    public override bool Validate()
    {
      bool result;

      // A value that is not a valid int fails here before any rule runs. Empty passes and is left
      // to "required".
      if (!string.IsNullOrEmpty(Value) && !int.TryParse(Value, out var value))
      {
          ValidationMessage = Localizer["Invalid value"];
          return false; 
      }

      result = true; 

      // There is no early exit, so the last failing rule sets ValidationMessage.
      foreach (var arg in Args)
      {
        switch (arg.Name)
        {
          case "required":
            if (arg.Value == "true" &&  string.IsNullOrEmpty(Value))
            {
              result = false;
              ValidationMessage = Localizer["Required"];
            }
            break;

          case "min-value":
                // Limits are parsed as int; an empty value, or an empty or unparsable limit, turns the
                // rule off.
                if (string.IsNullOrEmpty(Value) || string.IsNullOrEmpty(arg.Value) || !int.TryParse(arg.Value, out var minValue))
                {
                    continue;
                }

                    long numValue = long.MinValue;
                    // Value is parsed as long and compared with an int limit.
                    if (long.TryParse(Value, out numValue))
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
            if (string.IsNullOrEmpty(Value) || string.IsNullOrEmpty(arg.Value) || !int.TryParse(arg.Value, out var maxValue))
            {
              continue;
            }


                    long num2Value = long.MaxValue;
                    if (long.TryParse(Value, out num2Value))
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
      // Escaping covers only the literal value, not fieldname.
      value = EscapeSqlValue(value);

      switch (filter)
      {
        case FilterType.IS_EQUAL_TO:
          // CONVERT(..., INT) on both sides makes the comparison numeric, so "010" equals "10".
          str = "CONVERT(" + fieldname + ", INT) = CONVERT('" + value + "', INT)";
          break;
        case FilterType.IS_NOT_EQUAL_TO:
          str = "CONVERT(" + fieldname + ", INT) <> CONVERT('" + value + "', INT)";
          break;
        case FilterType.IS_LESS_THAN:
          str = "CONVERT(" + fieldname + ", INT) < CONVERT('" + value + "', INT)";
          break;
        case FilterType.IS_LESS_THAN_OR_EQUAL_TO:
          str = "CONVERT(" + fieldname + ", INT) <= CONVERT('" + value + "', INT)";
          break;
        case FilterType.IS_GREATER_THAN:
          str = "CONVERT(" + fieldname + ", INT) > CONVERT('" + value + "', INT)";
          break;
        case FilterType.IS_GREATER_THAN_OR_EQUAL_TO:
          str = "CONVERT(" + fieldname + ", INT) >= CONVERT('" + value + "', INT)";
          break;
        case FilterType.CONTAINS:
          // Text-match filters turn into numeric equality here.
          str = "CONVERT(" + fieldname + ", INT) = CONVERT('" + value + "', INT)";
          break;
        case FilterType.DOES_NOT_CONTAIN:
          str = "CONVERT(" + fieldname + ", INT) <> CONVERT('" + value + "', INT)";
          break;
        case FilterType.BEGIN_WITH:
          str = "CONVERT(" + fieldname + ", INT) = CONVERT('" + value + "', INT)";
          break;
        case FilterType.END_WITH:
          // END_WITH gives "equal", as BEGIN_WITH does.
          str = "CONVERT(" + fieldname + ", INT) = CONVERT('" + value + "', INT)";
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
        // The query must alias the table as ids. NULLs sort as 0.
        return "CONVERT(IF(ids." + fieldname + " IS NULL, '0', ids." + fieldname + "), INT)";
    }

    /// <summary>
    /// Экранирует значение для безопасной подстановки в строковый литерал SQL.
    /// </summary>
    /// <param name="value">Исходное значение.</param>
    /// <returns>Экранированное значение.</returns>
    private static string EscapeSqlValue(string value)
    {
      // Backslashes are doubled before quotes, so escaping is not applied twice.
      return value?.Replace("\\", "\\\\").Replace("'", "''");
    }
  }
}
