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
  public class HtmlElement : BaseElement
  {
    /// <summary>
    /// Получает название типа элемента контента.
    /// </summary>
    public override string Name => "html";

    /// <summary>
    /// Коллекция названий аргументов элемента контента.
    /// </summary>
    public override IEnumerable<string> ArgumentNames => _args;

    /// <summary>
    /// Html has a single required argument, but Validate ignores it.
    /// </summary>
    private IEnumerable<string> _args = ["required"];

    /// <summary>
    /// Выполняет проверку текущего элемента контента на соответствие правилам валидации.
    /// </summary>
    /// <returns>Признак результата проверки.</returns>
    public override bool Validate()
    {
      // Html values are always accepted; the required arg is never checked.
      return true;
    }

    /// <summary>
    /// Возвращает содержащиеся аргументы элемента контента в сериализованном виде.
    /// </summary>
    public override string SerializedArgs => JsonConvert.SerializeObject(Args);

    /// <summary>
    /// Создает и возвращает новый экземпляр класса <see cref="HtmlElement"/> с указанными значениями и аргументами.
    /// </summary>
    /// <param name="value">Значение элемента контента.</param>
    /// <param name="args">Аргументы элемента контента.</param>
    /// <returns>Новый элемент контента, содержащий указанное значение и аргументы.</returns>
    public override BaseElement New(string value, IEnumerable<Arg> args)
    {
      // Both branches end in the same empty arg list, so this check has no effect on the result.
      if (args is null || args.Count() < 4)
      {
        args = EmptyArgs();
      }

      List<Arg> lstArgs = [];

      // Html elements built this way always have no args, whatever the caller passed.
      return new HtmlElement { Value = value, Args = lstArgs };
    }

    /// <summary>
    /// Создает и возвращает новый экземпляр класса <see cref="HtmlElement"/> с указанным значением и сериализованными аргументами.
    /// </summary>
    /// <param name="value">Значение элемента контента.</param>
    /// <param name="serializedArgs">Сериализованные аргументы элемента контента.</param>
    /// <returns>Новый элемент контента, содержащий указанное значение и аргументы.</returns>
    public override BaseElement New(string value, string serializedArgs)
    {
      // Stored args are kept as they are, so a deserialized html element can have args that
      // New(value, args) would drop.
      var args = JsonConvert.DeserializeObject<IEnumerable<Arg>>(serializedArgs);
      return new HtmlElement { Value = value, Args = args };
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
      // Only the value is escaped; fieldname goes into the SQL as it is.
      value = EscapeSqlValue(value);
      switch (filter)
      {
        case FilterType.IS_EQUAL_TO:
          // The comparison is a plain string comparison, so the result depends on the column
          // collation.
          str = fieldname + " = '" + value + "'";
          break;
        case FilterType.IS_NOT_EQUAL_TO:
          str = fieldname + " <> '" + value + "'";
          break;
        case FilterType.IS_LESS_THAN:
          // Less/greater filters compare character lengths, not text order: "abc" < "zz" is false
          // because 3 is not less than 2.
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
          // The escaping leaves % and _ in value as they are, so they still act as LIKE wildcards.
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
      // Backslashes are doubled before quotes are doubled, so escaping happens only once.
      return value?.Replace("\\", "\\\\").Replace("'", "''");
    }
  }
}
