using System;
using Autodesk.DesignScript.Runtime;
using Orient.Client;

namespace BIMBook
{
    /// <summary>
    /// Keyword fragments that OTraverse joins into TRAVERSE and SELECT statements.
    /// </summary>
    internal static class T
    {
        internal static string Traverse = "TRAVERSE";
        internal static string Out = "OUT";
        internal static string OutE = "OUTE";
        internal static string In = "IN";
        internal static string InE = "INE";
        internal static string From = "FROM";
        internal static string Comma = ",";
        internal static string Select = "SELECT";
        internal static string Class = "@class";
        internal static string Where = "WHERE";
        internal static string IsEqual = "=";
    }

    internal class OTraverse
    {
        private TraverseCompiler _compiler = new TraverseCompiler();

        internal OTraverse()
        {

        }

        internal OTraverse(ORID ORID)
        {
            _compiler.Unique(T.From, ORID.ToString());
        }

        internal string ToString()
        {
            string sqlStatement = "";

            if (_compiler.HasKey(T.Select)) sqlStatement += string.Join(" ",new string[]{T.Select,T.From,"(",T.Traverse});
            else sqlStatement += T.Traverse;
            bool needComma = false;
            if (_compiler.HasKey(T.Out))
            {
                sqlStatement += String.Join(" ", new string[] { "", T.Out, "(", _compiler.Value(T.Out), ")" });
                needComma = true;
            }
            if (_compiler.HasKey(T.In))
            {
                if (needComma) sqlStatement += T.Comma;
                sqlStatement += String.Join(" ", new string[] { "", T.In, "(", _compiler.Value(T.In), ")" });
                needComma = true;
            }
            if (_compiler.HasKey(T.OutE))
            {
                if (needComma) sqlStatement += T.Comma;
                sqlStatement += String.Join(" ", new string[] { "", T.OutE, "(", _compiler.Value(T.OutE), ")" });
                needComma = true;
            }
            if (_compiler.HasKey(T.InE))
            {
                if (needComma) sqlStatement += T.Comma;
                sqlStatement += String.Join(" ", new string[] { "", T.InE, "(", _compiler.Value(T.InE), ")" });
                needComma = true;
            }            
            if (_compiler.HasKey(T.From))
            {
                sqlStatement += String.Join(" ", new string[] { "", T.From, _compiler.Value(T.From) });
            }
            // The class name is placed inside single quotes as given, with no escaping.
            if (_compiler.HasKey(T.Select)) sqlStatement += string.Join(" ", new string[] { ")", T.Where, T.Class + T.IsEqual + "'" + _compiler.Value(T.Select) + "'" });
            return sqlStatement;
        }

        internal OTraverse WhereClass(string Class)
        {
            _compiler.Unique(T.Select,Class);
            return this;
        }

        /// <summary>
        /// OUT with an empty argument follows every outgoing edge class.
        /// </summary>
        internal OTraverse Out()
        {
            _compiler.Unique(T.Out, "");
            return this;
        }
        /// <summary>
        /// Each class is quoted and comma-separated, so Out("A","B") accumulates 'A','B'.
        /// </summary>
        internal OTraverse Out(params string[] edgeClasses)
        {
            for (int i = 0; i < edgeClasses.Length; i++)
            {
                _compiler.Append(T.Out, "'" + edgeClasses[i]+"'");
                if (i < (edgeClasses.Length - 1))
                {
                    _compiler.Append(T.Out, T.Comma, "");
                }
            }
            return this;
        }

        internal OTraverse OutE(params string[] edgeClasses)
        {
            for (int i = 0; i < edgeClasses.Length; i++)
            {
                _compiler.Append(T.OutE, "'" + edgeClasses[i] + "'");
                if (i < (edgeClasses.Length - 1))
                {
                    _compiler.Append(T.OutE, T.Comma, "");
                }
            }
            return this;
        }
        internal OTraverse In()
        {
            _compiler.Unique(T.In, "");
            return this;
        }
        /// <summary>
        /// In quotes edge class names with double quotes, while Out and OutE use single quotes.
        /// </summary>
        internal OTraverse In(params string[] edgeClasses)
        {
            for (int i = 0; i < edgeClasses.Length; i++)
            {
                _compiler.Append(T.In, "\"" + edgeClasses[i] + "\"");
                if (i < (edgeClasses.Length - 1))
                {
                    _compiler.Append(T.In, T.Comma, "");
                }
            }
            return this;
        }

        internal OTraverse From(ORID ORID)
        {
            _compiler.Unique(T.From, ORID.ToString());
            return this;
        }

        internal OTraverse From(string fromClause)
        {
            _compiler.Unique(T.From, fromClause);
            return this;
        }
    }
}
