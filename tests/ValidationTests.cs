/*
 * Checks how elements built by ElementsFactory validate a value and which message each failure
 * gives. Most tests pass several element cases to Messages at once and compare the returned list,
 * with null meaning valid, against one expected array in the same order. The expected results show
 * the argument positions: required, minimum, maximum and, for strings, a regex pattern. One test
 * checks that a translation stored in one scope shows up in a later scope for the same language.
 */
using System.Collections.Generic;
using System.Linq;
using IxlaVo.AspNetCore.Services.DContent;
using IxlaVo.AspNetCore.Services.Localizer;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IxlaVo.AspNetCore.Tests
{
    [Collection("app")]
    public class ValidationTests
    {
        private readonly AppFactory _app;

        public ValidationTests(AppFactory app)
        {
            _app = app;
        }

        /// <summary>
        /// Each string becomes an Arg in order, so a blank string leaves that positional rule
        /// unset.
        /// </summary>
        private static List<Arg> Args(params string[] values) => values.Select(s => new Arg { Value = s }).ToList();

        /// <summary>
        /// Validates each element and gives its message, or null when it is valid.
        /// </summary>
        private IEnumerable<string> Messages(params (string Element, string Value, List<Arg> Args)[] elements)
        {
            using var scope = _app.Scope();
            var factory = scope.ServiceProvider.GetRequiredService<ElementsFactory>();
            // ToList runs the validation at once, while the scope is still alive. A lazy sequence
            // would create elements only after the scope had been disposed.
            return elements.Select(x =>
            {
                var element = factory.Create(x.Element, x.Value, x.Args);
                return element.Validate() ? null : element.ValidationMessage;
            }).ToList();
        }

        [Fact]
        public void MessagesComeInTheRequestLanguage()
        {
            // The translation is written in a scope of its own that is disposed before validation
            // starts. This shows that the text persists beyond one scope. No Russian text is
            // stored for "Value too high", so that message stays in English.
            using (var scope = _app.Scope("ru"))
                scope.ServiceProvider.GetRequiredService<ILocalizationManager>().AddOrUpdate("Required", "Обязательное поле");
            using var ru = _app.Scope("ru");
            var factory = ru.ServiceProvider.GetRequiredService<ElementsFactory>();

            var required = factory.Create("string", "", Args("true", "", "", ""));
            var high = factory.Create("integer", "12", Args("", "", "10"));
            // "3.5" uses a dot, yet it is valid in the ru scope, where the usual separator is a
            // comma.
            var dotted = factory.Create("decimal", "3.5", Args("", "1", "10"));

            Assert.False(required.Validate());
            Assert.Equal("Обязательное поле", required.ValidationMessage);
            Assert.False(high.Validate());
            Assert.Equal("Value too high", high.ValidationMessage);
            Assert.True(dotted.Validate());
        }

        [Fact]
        public void StringRules()
        {
            // Traced cases: "" with required gives Required, "ab" under min 3 gives too short, and
            // six characters over max 5 gives too long. "12a" fails the digits-only pattern. "123"
            // meets every rule. A null value that is not required passes even with a min, max and
            // pattern set.
            Assert.Equal(new[] { "Required", "String too short", "String too long", "Invalid value", null, null }, Messages(
                ("string", "", Args("true", "", "", "")),
                ("string", "ab", Args("", "3", "", "")),
                ("string", "abcdef", Args("", "", "5", "")),
                ("string", "12a", Args("", "", "", "^\\d+$")),
                ("string", "123", Args("true", "1", "5", "^\\d+$")),
                ("string", null, Args("", "3", "5", "^\\d+$"))));
        }

        [Fact]
        public void NumberRules()
        {
            // A non-number gives Invalid value before any range check. Values of 5 against min 10
            // and 3.5 against min 4 are too low, while 12 and 10.5 against max 10 are too high. An
            // empty value that is not required skips the range checks and passes.
            Assert.Equal(new[] { "Invalid value", "Value too low", "Value too high", null, null, null, "Value too low", "Value too high", null, null, null }, Messages(
                ("integer", "x", Args("", "", "")),
                ("integer", "5", Args("", "10", "")),
                ("integer", "12", Args("", "", "10")),
                ("integer", "", Args("", "1", "")),
                ("integer", "", Args("", "", "10")),
                ("integer", "7", Args("true", "1", "10")),
                ("decimal", "3.5", Args("", "4", "")),
                ("decimal", "10.5", Args("", "", "10")),
                ("decimal", "", Args("", "", "")),
                ("decimal", "", Args("", "1", "")),
                ("decimal", "", Args("", "", "10"))));
        }

        [Fact]
        public void DateRules()
        {
            // Unparsable text gives Invalid value. Dates and date-times are checked against min
            // and max the same way as numbers. Empty values that are not required pass even with a
            // bound set.
            Assert.Equal(new[] { "Invalid value", "Date too low", "Date too high", "Required", null, null, null }, Messages(
                ("date", "someday", Args("", "", "")),
                ("date", "2020-01-01", Args("", "2021-01-01", "")),
                ("datetime", "2022-01-01 10:00", Args("", "", "2021-12-31 23:59")),
                ("datetime", "", Args("true", "", "")),
                ("date", "2021-06-01", Args("true", "2021-01-01", "2021-12-31")),
                ("date", "", Args("", "2021-01-01", "")),
                ("datetime", "", Args("", "", "2021-12-31 23:59"))));
        }

        [Fact]
        public void RequiredOnlyAndAlwaysValidTypes()
        {
            using var scope = _app.Scope();
            // This Create overload takes the arguments as JSON, with the required rule named
            // rather than given by position.
            var code = scope.ServiceProvider.GetRequiredService<ElementsFactory>().Create("code", "", "[{\"Name\":\"required\",\"Value\":\"true\"}]");

            Assert.False(code.Validate());
            // Category and image enforce only the required rule. Boolean and html pass even when
            // empty and marked required.
            Assert.Equal(new[] { "Required", "Required", null, null, null }, Messages(
                ("category", "", Args("true")),
                ("image", "", Args("true")),
                ("image", "/img/a.jpg", Args("true")),
                ("boolean", "", Args("true")),
                ("html", "", Args("true"))));
        }
    }
}
