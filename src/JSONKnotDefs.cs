/*
 * Defines the JSON shapes for the two kinds of knot. A BIKnot names a book, an ingredient and a
 * matching parameter and value. An ICKnot names an ingredient and a calculation. Both carry design
 * phase, discipline and model option text, plus a Delete flag. Every JSON name equals its field
 * name. The attributes let Json.NET fill these internal fields, which it would otherwise skip.
 */
using Newtonsoft.Json;
using Orient.Client;

namespace BIMBook
{
    #region JSONClasses
    /// <summary>
    /// All references are plain strings, like ORID, and not database records.
    /// </summary>
    internal class JSONBIKnotDef
    {
        [JsonPropertyAttribute("ORID")]
        internal string ORID;
        
        [JsonPropertyAttribute("Book")]
        internal string Book;
        
        [JsonPropertyAttribute("Ingredient")]
        internal string Ingredient;

        [JsonPropertyAttribute("MatchingParameter")]
        internal string MatchingParameter;

        [JsonPropertyAttribute("MatchingValue")]
        internal string MatchingValue;

        [JsonPropertyAttribute("DesignPhase")]
        internal string DesignPhase;

        [JsonPropertyAttribute("Discipline")]
        internal string Discipline;

        [JsonPropertyAttribute("ModelOption")]
        internal string ModelOption;

        [JsonPropertyAttribute("Delete")]
        internal bool Delete;
    }

    /// <summary>
    /// Same shape as JSONBIKnotDef, except that Calculation replaces Book and the matching fields.
    /// </summary>
    internal class JSONICKnotDef
    {
        [JsonPropertyAttribute("ORID")]
        internal string ORID;
        
        [JsonPropertyAttribute("Ingredient")]
        internal string Ingredient;
        
        [JsonPropertyAttribute("Calculation")]
        internal string Calculation;

        [JsonPropertyAttribute("DesignPhase")]
        internal string DesignPhase;

        [JsonPropertyAttribute("Discipline")]
        internal string Discipline;

        [JsonPropertyAttribute("ModelOption")]
        internal string ModelOption;

        [JsonPropertyAttribute("Delete")]
        internal bool Delete;    
    }
    #endregion
}
