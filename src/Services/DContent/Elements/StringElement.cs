using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

using IxlaVo.AspNetCore.Services.DContent.Rules;

using Newtonsoft.Json;

namespace IxlaVo.AspNetCore.Services.DContent.Elements
{
  /// <summary>
  /// Представляет элемент контента, содержащий значение строкового типа.
  /// </summary>
  public class StringElement : BaseElement
  {
    /// <summary>
    /// Получает название типа элемента контента.
    /// </summary>
    public override string Name => "string";

    /// <summary>
    /// Коллекция названий аргументов элемента контента.
    /// </summary>
    public override IEnumerable<string> ArgumentNames => _args;

    /// <summary>
    /// Order matters: New maps indexes 0 to 3 onto these names in this order.
    /// </summary>
    private IEnumerable<string> _args = ["required", "min-length", "max-length", "regex"];

    /// <summary>
    /// Выполняет проверку текущего элемента контента на соответствие правилам валидации.
    /// </summary>
    /// <returns>Признак результата проверки.</returns>
    public override bool Validate()
    {
      bool result = true;

            // The loop stops at the first failing rule, so ValidationMessage names that rule.
            foreach (var arg in Args)
            {
                switch (arg.Name)
                {
                    case "required":
                        // Only the exact string "true" makes the field required.
                        if (arg.Value == "true" && string.IsNullOrEmpty(Value))
                        {
                            result = false;
                            ValidationMessage = Localizer["Required"];
                        }

                        break;
                    case "min-length":
                        if (string.IsNullOrEmpty(arg.Value) || !int.TryParse(arg.Value, out var minLength))
                        {
                            continue;
                        }

                        // An empty value is left to "required".
                        if (!string.IsNullOrEmpty(Value) && Value.Length < minLength)
                        {
                            result = false;
                            ValidationMessage = Localizer["String too short"];
                        }

                        break;
                    case "max-length":
                        if (string.IsNullOrEmpty(arg.Value) || !int.TryParse(arg.Value, out var maxLength))
                        {
                            continue;
                        }

                        // Length counts UTF-16 code units, so one emoji counts as 2.
                        if (Value?.Length > maxLength)
                        {
                            result = false;
                            ValidationMessage = Localizer["String too long"];
                        }

                        break;
                    case "regex":
                        // The pattern is not anchored, so it can match any part of Value: "\d"
                        // accepts "a1b". An invalid pattern throws an ArgumentException.
                        if (!string.IsNullOrEmpty(arg.Value) && !string.IsNullOrEmpty(Value) && !Regex.IsMatch(Value, arg.Value))
                        {
                            result = false;
                            ValidationMessage = Localizer["Invalid value"];
                        }

                        break;
                }

                if (!result) break;
            }

            return result;
    }

    /// <summary>
    /// Возвращает содержащиеся аргументы элемента контента в сериализованном виде.
    /// </summary>
    public override string SerializedArgs => JsonConvert.SerializeObject(Args);

    /// <summary>
    /// Создает и возвращает новый экземпляр класса <see cref="StringElement"/> с указанными значениями и аргументами.
    /// </summary>
    /// <param name="value">Значение элемента контента.</param>
    /// <param name="args">Аргументы элемента контента.</param>
    /// <returns>Новый элемент контента, содержащий указанное значение и аргументы.</returns>
    public override BaseElement New(string value, IEnumerable<Arg> args)
    {
      // Exactly four or more args are needed, or all rules fall back to EmptyArgs.
      if (args is null || args.Count() < 4)
      {
                args = EmptyArgs();
      }

      List<Arg> lstArgs = [];

      // Args are taken by position and renamed, so the caller's order must match _args.
      lstArgs.Add(new Arg { Name = "required", Value = args.ElementAt(0).Value });
      lstArgs.Add(new Arg { Name = "min-length", Value = args.ElementAt(1).Value });
      lstArgs.Add(new Arg { Name = "max-length", Value = args.ElementAt(2).Value });
      lstArgs.Add(new Arg { Name = "regex", Value = args.ElementAt(3).Value });

      return new StringElement { Value = value, Args = lstArgs };
    }

    /// <summary>
    /// Создает и возвращает новый экземпляр класса <see cref="StringElement"/> с указанным значением и сериализованными аргументами.
    /// </summary>
    /// <param name="value">Значение элемента контента.</param>
    /// <param name="serializedArgs">Сериализованные аргументы элемента контента.</param>
    /// <returns>Новый элемент контента, содержащий указанное значение и аргументы.</returns>
    public override BaseElement New(string value, string serializedArgs)
    {
      // Stored args are trusted by name and not re-ordered.
      var args = JsonConvert.DeserializeObject<IEnumerable<Arg>>(serializedArgs);
      return new StringElement { Value = value, Args = args };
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
      // Only value is escaped; fieldname is inserted directly.
      value = EscapeSqlValue(value);
      switch (filter)
      {
        case FilterType.IS_EQUAL_TO:
          str = fieldname + " = '" + value + "'";
          break;
        case FilterType.IS_NOT_EQUAL_TO:
          str = fieldname + " <> '" + value + "'";
          break;
        case FilterType.IS_LESS_THAN:
          // Ordering filters compare lengths: "b" < "aa" is true because 1 is less than 2.
          str = "CHAR_LENGTH(" + fieldname + ") < CHAR_LENGTH('" + value + "')";
          break;
        case FilterType.IS_LESS_THAN_OR_EQUAL_TO:
          str = "CHAR_LENGTH(" + fieldname + ") <= CHAR_LENGTH('" + value + "')";
          break;
        case FilterType.IS_GREATER_THAN:
          str = "CHAR_LENGTH(" + fieldname + ") > CHAR_LENGTH('" + value + "')";
          break;
        case FilterType.IS_GREATER_THAN_OR_EQUAL_TO:
          str = "CHAR_LENGTH(" + fieldname + ") >= CHAR_LENGTH('" + value + "')";
          break;
        case FilterType.CONTAINS:
          // % and _ in value still act as wildcards.
          str = fieldname + " LIKE '%" + value + "%'";
          break;
        case FilterType.DOES_NOT_CONTAIN:
          str = fieldname + " NOT LIKE '%" + value + "%'";
          break;
        case FilterType.BEGIN_WITH:
          str = fieldname + " LIKE '" + value + "%'";
          break;
        case FilterType.END_WITH:
          str = fieldname + " LIKE '%" + value + "'";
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
    /// Экранирует значение для безопасной подстановки в строковый литерал SQL.
    /// </summary>
    /// <param name="value">Исходное значение.</param>
    /// <returns>Экранированное значение.</returns>
    private static string EscapeSqlValue(string value)
    {
      // Backslashes are doubled first so the backslashes added for quotes are not doubled again.
      return value?.Replace("\\", "\\\\").Replace("'", "''");
    }
  }
}
