/*
 * Holds a calculation definition under JSON field names, either empty for deserialisation or
 * filled from a stored Calculation. The filling constructor copies the scalar fields and decodes
 * the stored Constants text into a list. It then walks the calculation's outgoing UsesParameter
 * edges, loads the vertex at each edge's in end, and pairs that vertex with its edge as a
 * parameter entry. ConstantsAsJSON turns the constants list back into text.
 */
using Newtonsoft.Json;
using Orient.Client;
using System;
using System.Collections.Generic;

namespace BIMBook
{
    internal class JSONCalculationDef
    {
        [JsonProperty("ORID")]
        internal string ORID;
        [JsonProperty("Name")]
        internal string Name;
        [JsonProperty("Description")]
        internal string Description;
        [JsonProperty("Formula")]
        internal string Formula;
        [JsonProperty("Parameters")]
        internal string Parameters;
        [JsonProperty("Constants")]
        internal List<JSONConstantDef> Constants;
        [JsonProperty("CalculationParameters")]
        internal List<JSONCalculationParameterDef> CalculationParameters;
        [JsonProperty("Units")]
        internal string Units;
        [JsonProperty("Delete")]
        internal bool Delete;

        /// <summary>
        /// Serialises the current list on each read, so later edits to Constants show up in the
        /// result; a null list gives the text null.
        /// </summary>
        internal string ConstantsAsJSON
        {
            get
            {
                return JsonConvert.SerializeObject(this.Constants);
            }
        }
        /// <summary>
        /// Starts both lists empty so entries can be appended without a null check.
        /// </summary>
        internal JSONCalculationDef()
        {
            this.Constants = new List<JSONConstantDef>();
            this.CalculationParameters = new List<JSONCalculationParameterDef>();
        }
        
        internal JSONCalculationDef(Calculation Calculation)
        {
            this.ORID = Calculation.ORID.RID;
            this.Name = Calculation.Name;
            this.Description = Calculation.Description;
            this.Formula = Calculation.Formula;
            this.Parameters = Calculation.Parameters;
            this.Units = Calculation.Units;
            // Calculation.Constants holds the constants as JSON text, and this turns it into the
            // typed list.
            this.Constants = JsonConvert.DeserializeObject<List<JSONConstantDef>>(Calculation.Constants);
            ODocument edge = null;
            ODocument parameter;
            // The class filter keeps only UsesParameter records, so the start vertex drops out and
            // each result is an outgoing edge.
            String sql = new OTraverse(Calculation.ORID)
                            .OutE("UsesParameter")
                            .WhereClass("UsesParameter")
                            .ToString();
            List<ODocument> traversal = Calculation.Owner.Database.Query(sql);
            for (int i = 0; i < traversal.Count; i++)
            {
                edge = traversal[i];
                // Selects the vertex at the in end of this one edge; an edge whose vertex is not
                // found adds nothing.
                sql = new OSqlSelect().Select("EXPAND(in)")
                                .From("UsesParameter")
                                .Where("@rid")
                                .Equals(edge.ORID).ToString();
                List<ODocument> parameters = Calculation.Owner.Database.Query(sql);
                if (parameters.Count > 0)
                {
                    parameter = parameters[0];
                    // This constructor does not run the parameterless one, so the list is created
                    // here on the first match and stays null when no edge leads to a parameter.
                    if (this.CalculationParameters == null) this.CalculationParameters = new List<JSONCalculationParameterDef>();
                    this.CalculationParameters.Add(new JSONCalculationParameterDef(parameter, edge));
                    parameter = null;
                    edge = null;
                }
            }
        }
    }
}
