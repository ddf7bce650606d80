/*
 * Wraps one processed knot, a graph vertex that holds a calculation and the contained objects
 * grouped for aggregation. ByVersionAndBIKnot builds a knot in memory from a BI knot and a
 * matching IC knot's calculation. Store then writes it as a new vertex with edges to the BI knot
 * and the processed ingredient. The internal constructor loads such a vertex back and, unless
 * light-weight, follows those edges to the BI knot, the ingredient and the contained objects.
 * AddObject sorts objects into groups, Calculate runs them, and Store and Update save the groups
 * as JSON in the Results field.
 */
using System.Collections.Generic;
using System.Linq;
using Orient.Client;


namespace BIMBook
{
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class ProcessedKnot
    {
        [Newtonsoft.Json.JsonIgnore]
        private Book _owner;
        [Newtonsoft.Json.JsonIgnore]
        private ODocument _vertex;
        [Newtonsoft.Json.JsonIgnore]
        private BIKnot _knot;
        [Newtonsoft.Json.JsonIgnore]
        private Dictionary<string, AggregatedGroup> _ObjectGroups;
        [Newtonsoft.Json.JsonIgnore]
        private ProcessedIngredient _processedIngredient;
        [Newtonsoft.Json.JsonIgnore]
        private Calculation _calculation;

        internal Dictionary<string, AggregatedGroup> ObjectGroups
        {
            get
            {
                return _ObjectGroups;
            }
        }

        internal ORID ORID
        {
            get
            {
                return _vertex.ORID;
            }
        }
        internal Book Owner
        {
            get
            {
                return _owner;
            }
        }
        internal ProcessedIngredient ProcessedIngredient
        {
            get
            {
                return _processedIngredient;
            }
        }
        internal string Key
        {
            get
            {
                return _vertex["Key"].ToString();
            }
        }
        private ProcessedKnot(Book Book, BIKnot Knot)
        {
            _owner = Book;
            _knot = Knot;
        }
        /// <summary>
        /// With LightWeightCreation only the calculation and saved results are read; otherwise the
        /// BI knot, the processed ingredient and the contained objects are loaded too.
        /// </summary>
        internal ProcessedKnot(Book Book, ODocument Vertex, bool LightWeightCreation, bool Recalculate)
        {
            _vertex = Vertex;

            var newContent = (string)_vertex["Calculation"];
            JSONCalculationDef JSONCalcDef=Newtonsoft.Json.JsonConvert.DeserializeObject<JSONCalculationDef>(newContent);
            _calculation = new Calculation(Book, JSONCalcDef,false);
            _owner = Book;
            if (!LightWeightCreation)
            {

                string traverse = new OTraverse().Out("BasedOnBIKnot").From(Vertex.ORID).WhereClass("BIKnots").ToString();
                var knot = Book.Database.Query(traverse);
                // Only the first record found is used, here and for the ingredient below.
                if (knot.Count > 0) _knot = new BIKnot(Book, knot[0], false);
                 
                traverse = new OTraverse().Out("AssociatedIngredient").From(Vertex.ORID).WhereClass("ProcessedIngredients").ToString();
                var ing = Book.Database.Query(traverse);
                if (ing.Count > 0) _processedIngredient = new ProcessedIngredient(Book, ing[0], true,Recalculate);
                    
                

                //fetch included elements
                traverse = new OTraverse().Out("ContainsObject").From(_vertex.ORID).WhereClass("ProcessedObjects").ToString();
                // Each contained object gets its parameters and goes into a group, so the groups
                // mirror the stored edges until saved results replace them below.
                var objectDocs = Book.Database.Query(traverse);
                ODocument objectDoc = null;
                for (int i = 0; i < objectDocs.Count; i++)
                {
                    objectDoc =  objectDocs[i];
                    ProcessedObject po = new ProcessedObject(this, objectDoc);
                    
                    // Fetch Parameters to processed objects
                    traverse = new OTraverse().Out("HasProcessedParameter").From(po.ORID).WhereClass("ProcessedParameters").ToString();
                    IEnumerable<ODocument> parameterDocs = _owner.Database.Query(traverse);

                    ODocument parameterDoc;
                    for (int iParameter = 0; iParameter < parameterDocs.Count(); iParameter++)
                    {
                        parameterDoc = parameterDocs.ElementAt(iParameter);
                        // The traversal result can hold records of other classes; only
                        // ProcessedParameters records become parameters.
                        if (parameterDoc.OClassName == "ProcessedParameters")
                        {
                            ProcessedParameter pm = new ProcessedParameter(po, parameterDoc);
                            po.AddParameter(pm, ParamDicOption.byName);
                        }
                    }
                    // The parameters are loaded first, since grouping by a parameter value reads
                    // them. The associated processed ingredient supplies the recipe code used as a
                    // group key, so a knot with contained objects relies on the AssociatedIngredient
                    // edge being found.
                    AddObject(po, _processedIngredient.RecipeCode);

                   
                }
                    
                    
                
            }
            if (_vertex["Results"] != null)
            {
                // Saved groups replace those built above unless Results is the text "empty", which
                // Store and Update write when there are no groups, or Recalculate is set; a
                // light-weight load in either case keeps no groups.
                if(_vertex["Results"].ToString() != "empty" && !Recalculate)
                {
 

                _ObjectGroups = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, AggregatedGroup>>(_vertex["Results"].ToString());
                }
            }
            



        }

        /// <summary>
        /// This Node constructs a processed knot from a given model version and BI knot.
        /// It returns the knot with the calculation of the matching IC knot, or null when no IC knot
        /// fits the discipline, design phase and option of the model version.
        /// </summary>
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public static ProcessedKnot ByVersionAndBIKnot(ModelVersion version, BIKnot knot)
        {
            // The knot gets the version's book as owner but no vertex, so it lives only in memory
            // until Store.
            ProcessedKnot processedKnot = new ProcessedKnot(version.Owner, knot);
            List<ICKnot> knotList = new List<ICKnot>();
            string traverse = new OTraverse(knot.ORID)
                .Out("NeedsWhat","DefinedBy").WhereClass("ICKnots").ToString();

            var qResult = version.Owner.Database.Query(traverse);
            // Only the first IC knot found is tested; if it fails the discipline, design phase or
            // option check the result is null, even when another would match.
            if (qResult.Count > 0)
            {
                ICKnot icKnot = new ICKnot(version.Owner, qResult[0], knot.Ingredient);

                bool check = icKnot.HasDiscipline(version.Discipline) && icKnot.HasDesignPhase(version.DesignPhase) && icKnot.HasModelOption(version.ProjectOption);
                if (check)
                {
                    processedKnot.SetCalculation(icKnot.Calculation);
                    return processedKnot;
                }
            }
            return null; 



        }
        /// <summary>
        /// Does nothing if either argument is null; the knot must already have a vertex, since its
        /// ORID reads it.
        /// </summary>
        public static void CreateIngredientEdge(ProcessedKnot knot, ProcessedIngredient ingredient)
        {
            if(ingredient!= null && knot!=null)
            {
                knot.Owner.Database.Create.Edge("AssociatedIngredient")
                       .From(knot.ORID)
                       .To(ingredient.ORID).Run();
            }
        }
        /// <summary>
        /// Recomputes existing groups and, for a knot with a vertex, writes them back; Update saves
        /// Results but not the Calculation field, which only Store writes.
        /// </summary>
        internal void SetCalculation(Calculation Calculation)
        {
            if (Calculation != null)
            {
                _calculation = Calculation;
                if (_ObjectGroups != null) Calculate();
                if (_vertex != null)  Update() ;
            }
        }

        /// <summary>
        /// Puts an object into the group for its aggregation value, creating the group on first
        /// use. The value is "All" unless the ingredient's AggregateDefinition picks the recipe
        /// code, which wins when both flags are set, or the object's value of the defining
        /// parameter. For example, with AggregateAuto and parameter values "A", "B" and "A", three
        /// objects make group "A" with two and group "B" with one. A null value makes ContainsKey
        /// throw ArgumentNullException.
        /// </summary>
        internal void AddObject(ProcessedObject Object, string RecipeCode)
        {
            AggregatedGroup aggregation=null;
            string aggregateValue = "All";
            if (_ObjectGroups == null)
            {
                _ObjectGroups = new Dictionary<string, AggregatedGroup>();
            }
            if (_knot.Ingredient.AggregateDefinition != null)
            { 
                if (_knot.Ingredient.AggregateDefinition.AggregateOnEstimateCode)
                {
                    aggregateValue = RecipeCode;
                }
                else if (_knot.Ingredient.AggregateDefinition.AggregateAuto)
                {
                    string parameterName = _knot.Ingredient.AggregateDefinition.Parameter.NameInDb;
                    aggregateValue = Object.ParameterValue(parameterName).Value;
                }
            }
            if (!_ObjectGroups.ContainsKey(aggregateValue))
            {
                aggregation = new AggregatedGroup(aggregateValue);
                _ObjectGroups.Add(aggregateValue, aggregation);
                
            }else
            {
                aggregation = _ObjectGroups[aggregateValue];
                
            }
            aggregation.AddObject(Object);

            
        }

        internal void Calculate()
        {
            if (_ObjectGroups != null)
            {
                foreach (AggregatedGroup group in _ObjectGroups.Values)
                {
                    group.Calculate(_knot.Ingredient.AggregateFunction, _calculation);
                }

            }
        }

        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public void Store(ModelVersion version, ProcessedIngredient ingredient)
        {
            if (_owner != null)
            {
                string aggGroupResults = "empty";
                if (_ObjectGroups != null && _ObjectGroups.Count > 0) aggGroupResults = Newtonsoft.Json.JsonConvert.SerializeObject(_ObjectGroups);

                string calcString = Newtonsoft.Json.JsonConvert.SerializeObject(new JSONCalculationDef(_calculation));
                  _vertex = _owner.Database.Create.Vertex("ProcessedKnots")
                        .Set("Key", _knot.Ingredient.FullCode)
                        .Set("MatchingParameter", _knot.MatchingParameter.Definition)
                        .Set("MatchingValue", _knot.MatchingValue)
                        .Set("Calculation", calcString)
                        .Set("Results", aggGroupResults)
                        .Set("Version", version.ORID)
                    .Run();


                // ORID reads _vertex, so this edge must follow the assignment above; a full load
                // follows it back to the BI knot.
                _owner.Database.Create.Edge("BasedOnBIKnot")
                   .From(this.ORID)
                   .To(_knot.ORID).Run();

               if(ingredient != null)
               {
                   _owner.Database.Create.Edge("AssociatedIngredient")
                       .From(_vertex.ORID)
                       .To(ingredient.ORID).Run();
               }
            }
        }

        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public void Update()
        {
            if (_owner != null)
            {
                string aggGroupResults = "empty";
                if (_ObjectGroups != null && _ObjectGroups.Count > 0) aggGroupResults = Newtonsoft.Json.JsonConvert.SerializeObject(_ObjectGroups);

     
                _owner.Database.Update(_vertex.ORID)
                    .Set("MatchingParameter", _knot.MatchingParameter.Definition)
                    .Set("MatchingValue", _knot.MatchingValue)
                    .Set("Results", aggGroupResults)
                .Run();


            }
        }
    }
}
