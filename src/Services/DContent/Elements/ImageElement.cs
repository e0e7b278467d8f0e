using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

using IxlaVo.AspNetCore.Services.DContent.Rules;

using Newtonsoft.Json;

namespace IxlaVo.AspNetCore.Services.DContent.Elements
{
  /// <summary>
  /// Представляет элемент контента, содержащий значение строкового типа.
  /// </summary>
  public class ImageElement : BaseElement
  {
    /// <summary>
    /// Получает название типа элемента контента.
    /// </summary>
    public override string Name => "image";

    /// <summary>
    /// Коллекция названий аргументов элемента контента.
    /// </summary>
    public override IEnumerable<string> ArgumentNames => _args;

    /// <summary>
    /// The only argument is "required".
    /// </summary>
    private IEnumerable<string> _args = ["required"];

    /// <summary>
    /// Выполняет проверку текущего элемента контента на соответствие правилам валидации.
    /// </summary>
    /// <returns>Признак результата проверки.</returns>
    public override bool Validate()
    {
      bool result = true;
      // Stored args may be empty or null after deserialization; an empty list always passes.
      foreach (var arg in Args)
      {
        switch (arg.Name)
        {
          case "required":
            // Only the exact lowercase string "true" makes the field required; "True" or "1" does
            // not.
            if (arg.Value == "true" &&  string.IsNullOrEmpty(Value))
            {
              result = false;
              ValidationMessage = Localizer["Required"];
            }
            break;
        }
        // The loop stops at the first failure, so ValidationMessage belongs to the first failing
        // rule.
        if (!result) break;
      }
      return result;
    }

    /// <summary>
    /// Возвращает содержащиеся аргументы элемента контента в сериализованном виде.
    /// </summary>
    public override string SerializedArgs => JsonConvert.SerializeObject(Args);

    /// <summary>
    /// Создает и возвращает новый экземпляр класса <see cref="ImageElement"/> с указанными значениями и аргументами.
    /// </summary>
    /// <param name="value">Значение элемента контента.</param>
    /// <param name="args">Аргументы элемента контента.</param>
    /// <returns>Новый элемент контента, содержащий указанное значение и аргументы.</returns>
    public override BaseElement New(string value, IEnumerable<Arg> args)
    {
      // An empty list is replaced by EmptyArgs.
      if (args is null || args.Count() < 1)
      {
        args = EmptyArgs();
      }

      List<Arg> lstArgs = [];

      // Only index 0 is kept, renamed to required; extra args are dropped.
      lstArgs.Add(new Arg { Name = "required", Value = args.ElementAt(0).Value });

      return new ImageElement { Value = value, Args = lstArgs };
    }

    /// <summary>
    /// Создает и возвращает новый экземпляр класса <see cref="ImageElement"/> с указанным значением и сериализованными аргументами.
    /// </summary>
    /// <param name="value">Значение элемента контента.</param>
    /// <param name="serializedArgs">Сериализованные аргументы элемента контента.</param>
    /// <returns>Новый элемент контента, содержащий указанное значение и аргументы.</returns>
    public override BaseElement New(string value, string serializedArgs)
    {
      // Unlike New(value, args), stored args are not cut down to required.
      var args = JsonConvert.DeserializeObject<IEnumerable<Arg>>(serializedArgs);
      return new ImageElement { Value = value, Args = args };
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
      // The value is escaped for a quoted literal; fieldname is inserted as it is.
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
          // Less/greater filters on images compare the lengths of the stored strings.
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
          // % and _ in the value still work as LIKE wildcards, since the escaping does not touch
          // them.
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
      // Backslashes are doubled before quotes so each one is escaped only once.
      return value?.Replace("\\", "\\\\").Replace("'", "''");
    }
  }
}
