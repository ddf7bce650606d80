using Orient.Client;
using System;
using System.Collections.Generic;
using System.Linq;


namespace BIMBook
{
    #region Traverse compiler and RecipeDefinition

    /// <summary>
    /// Helper class to compose traverse and select queries from parts.
    /// The parts are stored in a dictionary by key and can be read back in a given order.
    /// </summary>
    internal class TraverseCompiler : Dictionary<string, string>
    {
        internal void Append(string key, params string[] values)
        {
            if (this.ContainsKey(key))
            {
                // New values are appended straight onto the existing text with no separator
                // between old and new. Append("k","x","y") then Append("k","z") yields "x yz", so
                // callers must supply any leading space themselves.
                this[key] = this[key] + String.Join(" ", values);
            }
            else
            {
                this.Add(key, String.Join(" ", values));
            }
        }
        internal void AppendInOut(string key, params string[] values)
        {
            if (this.ContainsKey(key))
            {
                // As with Append, there is no comma between the old text and the new, only between
                // the values passed in one call.
                this[key] = this[key] + String.Join(",", values);
            }
            else
            {
                this.Add(key, String.Join(",", values));
            }
        }
        /// <summary>
        /// Replaces any earlier value for the key instead of appending, so the key holds only the
        /// parts given in the latest call.
        /// </summary>
        internal void Unique(string key, params string[] values)
        {
            if (this.ContainsKey(key))
            {
                this[key] = String.Join(" ", values);
            }
            else
            {
                this.Add(key, String.Join(" ", values));
            }
        }
        internal bool HasKey(string key)
        {
            return this.ContainsKey(key);
        }
        /// <summary>
        /// A missing key reads as "" rather than throwing, which lets OrderedValue skip keys that
        /// were never set.
        /// </summary>
        internal string Value(string key)
        {
            if (!this.ContainsKey(key))
            {
                return "";
            }
            return this[key];
        }
        
        /// <summary>
        /// Joins the non-empty values of the listed keys with spaces, in the order given. For
        /// example, with "a"="x" and "b"="y", OrderedValue("a","b") gives "x y" and
        /// OrderedValue("b","a") gives "y x". It returns "" when no listed key has a value.
        /// </summary>
        internal string OrderedValue(params string[] order)
        {
            string result = "";
            string value;
            foreach (var key in order)
            {
                value = Value(key);
                if (!string.IsNullOrEmpty(value))
                {
                    result = result == "" ? value : result + " " + value;
                }
            }
            return result;

        }

    }

    internal class RecipeDefinition
    {
        [Newtonsoft.Json.JsonProperty("ORID")]
        internal string ORID;
        [Newtonsoft.Json.JsonProperty("RecipeLink")]
        internal string RecipeLink;
        [Newtonsoft.Json.JsonProperty("Template")]
        internal string Template;
        [Newtonsoft.Json.JsonProperty("Name")]
        internal string Name;
        [Newtonsoft.Json.JsonProperty("Code")]
        internal string Code;
        [Newtonsoft.Json.JsonProperty("Wildcard")]
        internal string Wildcard;
        [Newtonsoft.Json.JsonProperty("Aggregate")]
        internal bool Aggregate;
        [Newtonsoft.Json.JsonProperty("ShowDetail")]
        internal bool ShowDetail;
        [Newtonsoft.Json.JsonProperty("Show")]
        internal bool Show;
        [Newtonsoft.Json.JsonProperty("Delete")]
        internal bool Delete;



        /// <summary>
        /// Json.NET needs a parameterless constructor to build this type when deserializing a
        /// recipe definition.
        /// </summary>
        public RecipeDefinition()
        {

        }

        
    }
    #endregion
}
