/*
 * Converts measurements between units by evaluating short arithmetic strings from a static table
 * that is built on first use. GetConversion turns the input into a decimal, and GetConversionDec
 * either finds a direct formula or chains three formulas through the base unit of each side's
 * family. performConversion then applies the chosen string left to right, and the generic wrapper
 * rounds the result when the requested type is integral. PrepareConversion must have filled both
 * tables before any lookup, which GetConversionDec ensures by calling it each time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MiraRen {
	public static class Conversion {
		public const int INCHES_IN_FOOT = 12;

		public const decimal POUNDS_IN_KILOGRAM = 2.20462M;
		public const decimal KILOGRAMS_IN_POUND = 0.453592M;
		public const decimal CENTIMETRES_IN_INCH = 2.54M;
		public const decimal INCHES_IN_CENTIMETRE = 0.393700787M;
		public const decimal FEET_IN_METRE = 3.2808399M;
		public const decimal METRES_IN_FOOT = 0.3048M;
		public const decimal FAHRENHEIT_IN_CELSIUS = 1.8M;
		public const decimal CELSIUS_IN_FAHRENHEIT = 0.55555555555M;
		public const decimal GRAM_IN_OUNCE = 28.349523125M;

		public enum UnitType { Millimetre, Centimetre, Metre, Inch, Feet, Gram, Kilogram, Pound, Celsius, Fahrenheit, InchPart, FootPart, Ounce };

		/// <summary>
		/// '_' is a truncation step with no operand, and '-' is only ever subtraction, so the
		/// formulas cannot hold negative numbers; operands are unsigned decimals such as 2.54.
		/// </summary>
		public static readonly Regex rgxOperator = new Regex(@"[\-+*/_%]");
		public static readonly Regex rgxOperand = new Regex(@"\d+(\.\d+)?");

		/// <summary>
		/// Maps source unit to target unit to formula; an empty formula means the value is returned
		/// unchanged.
		/// </summary>
		private static Dictionary<UnitType, Dictionary<UnitType, string>> requiredConstants = null;
		/// <summary>
		/// Maps each unit to the hub unit of its family; Celsius and Fahrenheit are absent, so they
		/// only convert directly to each other.
		/// </summary>
		private static Dictionary<UnitType, UnitType> BaseConstants = null;

		/// <summary>
		/// Each table is built only while it is null, so repeated calls leave the existing tables
		/// as they are.
		/// </summary>
		public static void PrepareConversion() {
			if (requiredConstants == null) {
				requiredConstants = new Dictionary<UnitType, Dictionary<UnitType, string>>() {
					{UnitType.Celsius, new Dictionary<UnitType, string>(){
						{UnitType.Celsius, ""},
						{UnitType.Fahrenheit, "*1.8+32"}
					}}
				};
				requiredConstants.Add(UnitType.Fahrenheit, new Dictionary<UnitType, string>());
				// Applied left to right as (F - 32) / 1.8, so 212 becomes 180 and then 100.
				requiredConstants[UnitType.Fahrenheit].Add(UnitType.Celsius, "-32/1.8");
				requiredConstants[UnitType.Fahrenheit].Add(UnitType.Fahrenheit, "");

				requiredConstants.Add(UnitType.Inch, new Dictionary<UnitType, string>());
				requiredConstants[UnitType.Inch].Add(UnitType.Inch, "");
				requiredConstants[UnitType.Inch].Add(UnitType.Feet, "/12");
				requiredConstants[UnitType.Inch].Add(UnitType.Centimetre, "*2.54");
				// FootPart gives whole feet and InchPart the leftover inches: 70 inches gives 5.83
				// truncated to 5, and 70 % 12 gives 10.
				requiredConstants[UnitType.Inch].Add(UnitType.FootPart, "/12_");
				requiredConstants[UnitType.Inch].Add(UnitType.InchPart, "%12");

				requiredConstants.Add(UnitType.Feet, new Dictionary<UnitType, string>());
				requiredConstants[UnitType.Feet].Add(UnitType.Inch, "*12");
				requiredConstants[UnitType.Feet].Add(UnitType.Feet, "");

				requiredConstants.Add(UnitType.Centimetre, new Dictionary<UnitType, string>());
				requiredConstants[UnitType.Centimetre].Add(UnitType.Inch, "/2.54");
				requiredConstants[UnitType.Centimetre].Add(UnitType.Centimetre, "");
				requiredConstants[UnitType.Centimetre].Add(UnitType.Metre, "/100");
				requiredConstants[UnitType.Centimetre].Add(UnitType.Millimetre, "*10");

				requiredConstants.Add(UnitType.Millimetre, new Dictionary<UnitType, string>());
				requiredConstants[UnitType.Millimetre].Add(UnitType.Millimetre, "");
				requiredConstants[UnitType.Millimetre].Add(UnitType.Centimetre, "/10");

				requiredConstants.Add(UnitType.Metre, new Dictionary<UnitType, string>());
				requiredConstants[UnitType.Metre].Add(UnitType.Metre, "");
				requiredConstants[UnitType.Metre].Add(UnitType.Centimetre, "*100");

				requiredConstants.Add(UnitType.Pound, new Dictionary<UnitType, string>());
				requiredConstants[UnitType.Pound].Add(UnitType.Pound, "");
				requiredConstants[UnitType.Pound].Add(UnitType.Kilogram, "/2.20462");
				requiredConstants[UnitType.Pound].Add(UnitType.Ounce, "*16");

				requiredConstants.Add(UnitType.Ounce, new Dictionary<UnitType, string>());
				requiredConstants[UnitType.Ounce].Add(UnitType.Ounce, "");
				requiredConstants[UnitType.Ounce].Add(UnitType.Pound, "/16");

				requiredConstants.Add(UnitType.Kilogram, new Dictionary<UnitType, string>());
				requiredConstants[UnitType.Kilogram].Add(UnitType.Kilogram, "");
				requiredConstants[UnitType.Kilogram].Add(UnitType.Pound, "*2.20462");
				requiredConstants[UnitType.Kilogram].Add(UnitType.Gram, "*1000");

				requiredConstants.Add(UnitType.Gram, new Dictionary<UnitType, string>());
				requiredConstants[UnitType.Gram].Add(UnitType.Gram, "");
				requiredConstants[UnitType.Gram].Add(UnitType.Kilogram, "/1000");
			}
			if (BaseConstants == null) {
				BaseConstants = new Dictionary<UnitType, UnitType>(){
					{UnitType.Feet, UnitType.Inch},
					{UnitType.Inch, UnitType.Inch},
					{UnitType.FootPart, UnitType.Inch},
					{UnitType.InchPart, UnitType.Inch},
					{UnitType.Gram, UnitType.Kilogram },
					{UnitType.Kilogram, UnitType.Kilogram },
					{UnitType.Pound, UnitType.Pound },
					{UnitType.Ounce, UnitType.Pound },
					{UnitType.Metre, UnitType.Centimetre},
					{UnitType.Millimetre, UnitType.Centimetre},
					{UnitType.Centimetre, UnitType.Centimetre}
				};
			}
		}

		/// <summary>
		/// FootPart and InchPart are not keys of requiredConstants, so they can be targets but
		/// never sources. As an indirect example, 2 Feet to Centimetre uses "*12" + "*2.54" + "" =
		/// "*12*2.54", so 2 becomes 24 and then 60.96.
		/// </summary>
		private static decimal GetConversionDec(decimal value, UnitType convertFrom, UnitType convertTo) {
			PrepareConversion();
			if (!requiredConstants.ContainsKey(convertFrom)) {
				throw new NotImplementedException("Hasn't been implemented for type \"" + convertFrom.ToString() + "\"");
			} else if (requiredConstants[convertFrom].ContainsKey(convertTo)) {
				// If a direct path is provided from the type being converted to the type being converted from (like Feet to Inch)
				return performConversion(value, requiredConstants[convertFrom][convertTo]);
			} else if (BaseConstants.ContainsKey(convertFrom) && BaseConstants.ContainsKey(convertTo)
				&& requiredConstants[BaseConstants[convertFrom]].ContainsKey(BaseConstants[convertTo])
			) {
				// If the type is different (but convertible between the two) the conversion between the base types will be used
				// (For example, Feet are combined with inches. Converting from feet to centimeters would first convert Feet
				// into inches, then inches into centimeters)
				return performConversion(
					value,
					requiredConstants[convertFrom][BaseConstants[convertFrom]]
					+ requiredConstants[BaseConstants[convertFrom]][BaseConstants[convertTo]]
					+ requiredConstants[BaseConstants[convertTo]][convertTo]
				);
			} else {
				// Reached for cross-family pairs such as Kilogram to Inch, or for temperatures
				// paired with any other unit.
				throw new InvalidOperationException(string.Format("Cannot convert from \"{0}\" to \"{1}\"", convertFrom, convertTo));
			}
		}

		/// <summary>
		/// Operators and operands are matched in order of appearance and applied strictly left to
		/// right, with no precedence; '_' takes no operand, and an empty formula returns value
		/// unchanged.
		/// </summary>
		private static decimal performConversion(decimal value, string constant) {
			Match op = Conversion.rgxOperator.Match(constant);
			Match num = Conversion.rgxOperand.Match(constant);

			for (; op.Success; op = op.NextMatch()) {
				string expr = op.Value;
				decimal secondNum = 0M;
				if (!expr.Equals("_")) {
					// InvariantCulture makes "." the decimal separator whatever the current
					// culture is.
					secondNum = decimal.Parse(num.Value, CultureInfo.InvariantCulture);
					num = num.NextMatch();
				}

				// Truncates toward zero: floor for positive values and ceiling otherwise, so -5.8
				// becomes -5.
				if (expr.Equals("_") && value > 0) {
					value = Math.Floor(value);
					continue;
				} else if (expr.Equals("_")) {
					value = Math.Ceiling(value);
					continue;
				}

				if (expr.Equals("*"))
					value *= secondNum;
				else if (expr.Equals("/"))
					value /= secondNum;
				else if (expr.Equals("+"))
					value += secondNum;
				else if (expr.Equals("-"))
					value -= secondNum;
				else if (expr.Equals("%"))
					value %= secondNum;
				else
					throw new NotImplementedException("Operator \"" + expr + "\" has not yet been implemented");
			}

			return value;
		}

		/// <summary>
		/// For integral T, rounds half away from zero by adding 0.5 or -0.5 and truncating, e.g.
		/// 2.54 cm from 1 inch gives 3.04, then 3. Floating and decimal T keep the exact result.
		/// </summary>
		public static T GetConversion<T>(T value, UnitType convertFrom, UnitType convertTo) where T : IConvertible {
			// Convert.ToDecimal throws OverflowException for NaN, infinities or floating values
			// beyond decimal's range.
			decimal result = GetConversionDec(Convert.ToDecimal(value), convertFrom, convertTo);
			decimal round = 0.5M;
			// For negative results, -3.5 becomes -4.0 and then truncates to -4, so both signs
			// round half away from zero.
			if (result < 0) {
				round = -0.5M;
			}

			if (value is float || value is double || value is decimal)
				return (T)Convert.ChangeType(result, typeof(T));
			// ChangeType throws OverflowException when the rounded result falls outside T's range,
			// for example 300 as a byte.
			return (T)Convert.ChangeType(decimal.Truncate(result + round), typeof(T));
		}
	}
}
