// Stand-in for mXparser (org.mariuszgromada.math.mxparser), which no registry here serves: the
// Argument and Function members that BIMBook calls. Evaluation is handed on to NCalcSync.
using System;
using System.Collections.Generic;
using NCalc;

namespace org.mariuszgromada.math.mxparser
{
    public class Argument
    {
        private readonly string _name;
        internal double Value;

        public Argument(string name, double value)
        {
            _name = name;
            Value = value;
        }

        public string getArgumentName() { return _name; }

        public void setArgumentValue(double value) { Value = value; }
    }

    public class Function
    {
        private readonly string _expression;
        private readonly List<Argument> _arguments = new List<Argument>();

        public Function(string name, string expression, params Argument[] arguments)
        {
            _expression = expression;
            _arguments.AddRange(arguments);
        }

        public void defineArgument(string name, double value)
        {
            Argument existing = getArgument(name);
            if (existing != null) existing.setArgumentValue(value);
            else _arguments.Add(new Argument(name, value));
        }

        public Argument getArgument(string name)
        {
            return _arguments.Find(a => a.getArgumentName() == name);
        }

        /// <summary>The expression's value with the arguments' current values; NaN when it cannot be
        /// evaluated. mXparser's power operator ^ is NCalc's **.</summary>
        public double calculate()
        {
            try
            {
                var expression = new Expression(_expression.Replace("^", "**"), ExpressionOptions.IgnoreCaseAtBuiltInFunctions);
                foreach (Argument argument in _arguments) expression.Parameters[argument.getArgumentName()] = argument.Value;
                return Convert.ToDouble(expression.Evaluate(), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }
    }
}
