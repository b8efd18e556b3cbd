using System;
using System.Globalization;
using System.Windows.Forms;

namespace LibraryExpressionCalculator
{
    /// <summary>
    /// Evaluates arithmetic expressions: numbers, + - * /, ^ (power, right-associative),
    /// parentheses and unary minus. Bad input throws with a message.
    /// </summary>
    public class ExpressionCalculator
    {
        /// <summary>
        /// Parse state lives in fields, so one instance must not run two Calculate calls at once.
        /// </summary>
        private string _text;
        private int _pos;

        public double Calculate(string expression)
        {
            _text = expression ?? string.Empty;
            _pos = 0;
            if (string.IsNullOrWhiteSpace(_text)) throw new FormatException("The expression is empty.");
            double value = ParseSum();
            SkipSpaces();
            // Positions in messages are one-based.
            if (_pos < _text.Length) throw new FormatException($"Unexpected '{_text[_pos]}' at position {_pos + 1}.");
            return value;
        }

        public void ShowUsage()
        {
            MessageBox.Show(
                "Numbers: 12, 3.5\n" +
                "Operators: + - * /, ^ (power)\n" +
                "Parentheses: ( )\n" +
                "Unary minus: -3, -(2+1)\n" +
                "Example: 2*(3+4)^2 = 98",
                "Expression calculator", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The grammar is sums of products of unary terms. Each level loops, which makes + - * /
        /// left-associative.
        /// </summary>
        private double ParseSum()
        {
            double v = ParseProduct();
            while (Accept('+') || Accept('-'))
            {
                // Accept has just moved past the operator, so the operator sits at _pos - 1.
                char op = _text[_pos - 1];
                double r = ParseProduct();
                v = op == '+' ? v + r : v - r;
            }
            return v;
        }

        private double ParseProduct()
        {
            double v = ParseUnary();
            while (Accept('*') || Accept('/'))
            {
                char op = _text[_pos - 1];
                double r = ParseUnary();
                // Only an exact zero divisor throws. Overflow gives infinity.
                if (op == '/' && r == 0) throw new DivideByZeroException("Division by zero.");
                v = op == '*' ? v * r : v / r;
            }
            return v;
        }

        private double ParseUnary()
        {
            // Minus binds looser than ^, because its operand is parsed with ^ included: -2^2 = -4.
            if (Accept('-')) return -ParseUnary();
            if (Accept('+')) return ParseUnary();
            double b = ParsePrimary();
            // The exponent goes through ParseUnary again, which makes ^ right-associative and
            // allows a sign: 2^3^2 = 512 and 2^-1 = 0.5.
            return Accept('^') ? Math.Pow(b, ParseUnary()) : b;
        }

        private double ParsePrimary()
        {
            if (Accept('('))
            {
                double v = ParseSum();
                if (!Accept(')')) throw new FormatException("Missing ')'.");
                return v;
            }
            SkipSpaces();
            int start = _pos;
            while (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.')) _pos++;
            if (start == _pos)
                throw new FormatException(_pos < _text.Length ? $"Unexpected '{_text[_pos]}' at position {_pos + 1}." : "The expression ends too early.");
            // Digits and dots are scanned greedily, so "1.2.3" reaches TryParse and is reported as
            // a bad number. No sign or exponent is accepted here.
            if (!double.TryParse(_text.Substring(start, _pos - start), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double n))
                throw new FormatException($"Bad number '{_text.Substring(start, _pos - start)}'.");
            return n;
        }

        private bool Accept(char c)
        {
            SkipSpaces();
            if (_pos < _text.Length && _text[_pos] == c) { _pos++; return true; }
            return false;
        }

        private void SkipSpaces()
        {
            while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos])) _pos++;
        }
    }
}
