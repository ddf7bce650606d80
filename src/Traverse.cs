/*
 * Builds OrientDB TRAVERSE statements as strings, which the other classes pass to Database.Query.
 * Keywords holds the tokens. OTraverse collects clauses through chained calls into a
 * TraverseCompiler and assembles them in ToString, optionally wrapped in a SELECT that filters by
 * vertex class.
 */
using System;
using Autodesk.DesignScript.Runtime;
using Orient.Client;

namespace BIMBook
{
    internal static class Keywords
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
            _compiler.Unique(Keywords.From, ORID.ToString());
        }

        /// <summary>
        /// Clauses are written in a fixed order, OUT, IN, OUTE, INE, then FROM, whatever order they
        /// were added in, with a comma between the direction groups that are present.
        /// </summary>
        internal string ToString()
        {
            string sqlStatement = "";

            // A class filter wraps the traversal in an outer SELECT that is closed at the end. For
            // example, new OTraverse(rid).Out("Needs").WhereClass("BIKnots") gives a statement of
            // the shape SELECT FROM ( TRAVERSE OUT ( 'Needs' ) FROM rid ) WHERE @class='BIKnots'.
            if (_compiler.HasKey(Keywords.Select)) sqlStatement += string.Join(" ",new string[]{Keywords.Select,Keywords.From,"(",Keywords.Traverse});
            else sqlStatement += Keywords.Traverse;
            bool needComma = false;
            if (_compiler.HasKey(Keywords.Out))
            {
                sqlStatement += String.Join(" ", new string[] { "", Keywords.Out, "(", _compiler.Value(Keywords.Out), ")" });
                needComma = true;
            }
            if (_compiler.HasKey(Keywords.In))
            {
                if (needComma) sqlStatement += Keywords.Comma;
                sqlStatement += String.Join(" ", new string[] { "", Keywords.In, "(", _compiler.Value(Keywords.In), ")" });
                needComma = true;
            }
            if (_compiler.HasKey(Keywords.OutE))
            {
                if (needComma) sqlStatement += Keywords.Comma;
                sqlStatement += String.Join(" ", new string[] { "", Keywords.OutE, "(", _compiler.Value(Keywords.OutE), ")" });
                needComma = true;
            }
            if (_compiler.HasKey(Keywords.InE))
            {
                if (needComma) sqlStatement += Keywords.Comma;
                sqlStatement += String.Join(" ", new string[] { "", Keywords.InE, "(", _compiler.Value(Keywords.InE), ")" });
                needComma = true;
            }            
            // Without a FROM clause no source is written, so callers give a record through the
            // constructor or From.
            if (_compiler.HasKey(Keywords.From))
            {
                sqlStatement += String.Join(" ", new string[] { "", Keywords.From, _compiler.Value(Keywords.From) });
            }
            if (_compiler.HasKey(Keywords.Select)) sqlStatement += string.Join(" ", new string[] { ")", Keywords.Where, Keywords.Class + Keywords.IsEqual + "'" + _compiler.Value(Keywords.Select) + "'" });
            return sqlStatement;
        }

        internal OTraverse WhereClass(string Class)
        {
            _compiler.Unique(Keywords.Select,Class);
            return this;
        }

        /// <summary>
        /// Records an empty OUT argument, which yields OUT ( ) and follows every outgoing edge
        /// class.
        /// </summary>
        internal OTraverse Out()
        {
            _compiler.Unique(Keywords.Out, "");
            return this;
        }
        /// <summary>
        /// Each edge class is quoted with single quotes, with commas between names and none after
        /// the last; an empty array adds nothing.
        /// </summary>
        internal OTraverse Out(params string[] edgeClasses)
        {
            for (int i = 0; i < edgeClasses.Length; i++)
            {
                _compiler.Append(Keywords.Out, "'" + edgeClasses[i]+"'");
                if (i < (edgeClasses.Length - 1))
                {
                    _compiler.Append(Keywords.Out, Keywords.Comma, "");
                }
            }
            return this;
        }

        /// <summary>
        /// Same as Out, but for the outgoing edges themselves rather than the vertices they point
        /// to.
        /// </summary>
        internal OTraverse OutE(params string[] edgeClasses)
        {
            for (int i = 0; i < edgeClasses.Length; i++)
            {
                _compiler.Append(Keywords.OutE, "'" + edgeClasses[i] + "'");
                if (i < (edgeClasses.Length - 1))
                {
                    _compiler.Append(Keywords.OutE, Keywords.Comma, "");
                }
            }
            return this;
        }
        internal OTraverse In()
        {
            _compiler.Unique(Keywords.In, "");
            return this;
        }
        /// <summary>
        /// Unlike Out, this wraps edge class names in double quotes.
        /// </summary>
        internal OTraverse In(params string[] edgeClasses)
        {
            for (int i = 0; i < edgeClasses.Length; i++)
            {
                _compiler.Append(Keywords.In, "\"" + edgeClasses[i] + "\"");
                if (i < (edgeClasses.Length - 1))
                {
                    _compiler.Append(Keywords.In, Keywords.Comma, "");
                }
            }
            return this;
        }

        /// <summary>
        /// Sets the starting record, as the ORID constructor does.
        /// </summary>
        internal OTraverse From(ORID ORID)
        {
            _compiler.Unique(Keywords.From, ORID.ToString());
            return this;
        }

        /// <summary>
        /// Takes the source as raw text, placed after FROM unchanged.
        /// </summary>
        internal OTraverse From(string fromClause)
        {
            _compiler.Unique(Keywords.From, fromClause);
            return this;
        }
    }
}
