/*
 * Stores the objects and parameter values found under processed knots. A ProcessedObject wraps a
 * ProcessedObjects vertex that knots reach through ContainsObject edges; ByProcessedKnot finds it
 * through the first knot or creates it, then links every given knot. Each ProcessedParameter is a
 * ProcessedParameters vertex reached from its object by HasProcessedParameter. An object can also
 * keep parameters in memory, keyed by shared guid or by name. Definition and ParamOrigin decode
 * the JSON stored in a parameter's Definition field to get its shared guid.
 */
using Autodesk.DesignScript.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Orient.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BIMBook
{
    public class ProcessedObject
    {
        private ProcessedKnot _parent;
        private Book _owner;
        private ODocument _vertex;
        /// <summary>
        /// Created on the first AddParameter call; the keys are shared guids or names, depending on
        /// the option used when adding.
        /// </summary>
        private Dictionary<String, ProcessedParameter> _processedParameters;
        internal ORID ORID
        {
            get
            {
                return this._vertex.ORID;
            }
        }
        internal Book Owner
        {
            get
            {
                return this._owner;
            }
        }
        public String ObjectId
        {
            get
            {
                return this._vertex["ObjectId"].ToString();
            }
        }
        /// <summary>
        /// Dictionary.Add throws ArgumentException when a parameter with the same key was already
        /// added. Look-ups through ParameterValue must use the same kind of key as the adds.
        /// </summary>
        internal void AddParameter(ProcessedParameter Parameter, ParamDicOption paramDicOption)
        {
            if (this._processedParameters == null) this._processedParameters = new Dictionary<string, ProcessedParameter>();
            if (paramDicOption == ParamDicOption.bySharedGuid)
            {
                // Reading SharedGuid decodes the parameter's Definition JSON.
                this._processedParameters.Add(Parameter.SharedGuid, Parameter);
            }
            else
            {
                this._processedParameters.Add(Parameter.Name, Parameter);
            }
            
        }
        /// <summary>
        /// Returns null when the object has no parameter of that name, also when none was ever added.
        /// </summary>
        internal ProcessedParameter ParameterValue (String parameterName)
        {
            if (this._processedParameters != null && this._processedParameters.ContainsKey(parameterName))
                return (this._processedParameters[parameterName]);
            else
                return null;
        }
        [IsVisibleInDynamoLibrary(false)]
        internal ProcessedObject(ProcessedKnot Parent, String ObjectId)
        {
            this._owner = Parent.Owner;
            this._parent = Parent;
            if (this._owner != null)
            {
                this._vertex = this._owner.Database.Create.Vertex("ProcessedObjects")
                               .Set("ObjectId", ObjectId)
                               .Run();
            }
        }
        [IsVisibleInDynamoLibrary(false)]
        internal ProcessedObject(ProcessedKnot Parent, ODocument Vertex)
        {
            this._parent = Parent;
            this._owner = Parent.Owner;
            this._vertex = Vertex;
        }
        /// <summary>
        /// Given a list of knots and a Revit object id, this node will search the database and create the object if it is not found.
        /// </summary>
        /// <param name="Knots"></param>
        /// <param name="revitObjectId"></param>
        /// <returns></returns>
        public static ProcessedObject ByProcessedKnot(List<ProcessedKnot> Knots, String revitObjectId)
        {
            if (Knots == null)
            {
                throw new System.InvalidOperationException(" Processed knots is null"); 
            }
            if(Knots.Count == 0)
            {
                throw new System.InvalidOperationException(" Processed knots is empty");
            }
            ProcessedObject PObject = null;
            // Only the first knot is searched, so an object held only by other knots is not found
            // and a new vertex is made.
            if ((PObject = ByRevitGuidAndKot(Knots[0], revitObjectId)) == null)
                PObject = new ProcessedObject(Knots[0], revitObjectId);
            if(PObject != null)
            {
                foreach (ProcessedKnot Knot in Knots)
                {
                    // A knot that already contains the object is not linked again.
                    if (Knot.Owner.Database.Select().From("ContainsObject").Where("out").Equals(Knot.ORID).And("in").Equals(PObject.ORID).ToList().Count == 0)
                        Knot.Owner.Database.Create.Edge("ContainsObject")
                            .From(Knot.ORID)
                            .To(PObject.ORID)
                            .Run();
                }
                return PObject;
            }
            else
                return null;
        }

        /// <summary>
        /// Given a processed knot, a revit Guid, find the ProcessedObject.  Does not create a new one.
        /// </summary>
        /// <param name="knot"></param>
        /// <param name="revitObjectGuid"></param>
        /// <returns></returns>
        public static ProcessedObject ByRevitGuidAndKot(ProcessedKnot knot, String revitObjectGuid)
        {
            String sql = new OTraverse(knot.ORID)
                .Out("ContainsObject")
                .WhereClass("ProcessedObjects")
                .ToString();
            // Filters the objects contained by this knot to the one whose ObjectId equals the
            // given id.
            List<ODocument> ProcessedObjects = knot.Owner.Database.Select()
                                                          .From("(" + sql + ")")
                                                          .Where("ObjectId")
                                                          .Equals(revitObjectGuid).ToList();
            // When several records match, the first one is used.
            if (ProcessedObjects.Count == 0) return null;
            else return new ProcessedObject(knot, ProcessedObjects[0]);
        }
    }
    internal class Definition
    {
        /// <summary>
        /// The JSON key is ShareGuid, not SharedGuid, so stored definitions must use that spelling.
        /// </summary>
        [JsonProperty("ShareGuid")]
        internal String SharedGuid;
        [JsonProperty("Name")]
        internal String Name;
        [JsonProperty("Description")]
        internal String Description;
    }
    internal class ParamOrigin
    {
        [JsonProperty("Type")]
        internal String Type;
        [JsonProperty("Definition")]
        internal Definition definition;
        /// <summary>
        /// When the JSON has no Definition key this empty one stays, and SharedGuid comes back
        /// null.
        /// </summary>
        internal ParamOrigin()
        {
            this.definition = new Definition();
        }
    }
    /// <summary>
    /// One stored parameter value of a processed object, stored under the cost parameter's name;
    /// the shared guid is read from the JSON Definition field on each access.
    /// </summary>
    public class ProcessedParameter
    {
        private ODocument _vertex;
        private Book _owner;
        private ProcessedObject _parent;
        public Book Owner
        {
            get => this._owner;
        }
        public String Value
        {
            get
            {
                return this._vertex["Value"].ToString();
            }
        }
        internal String SharedGuid
        {
            get
            {
                // The stored Definition text is decoded again on every read.
                ParamOrigin Origin = JsonConvert.DeserializeObject<ParamOrigin>(this._vertex["Definition"].ToString());
                return Origin.definition.SharedGuid;
            }
        }
        internal String Units
        {
            get => this._vertex["Units"].ToString();
        }
        internal String Name
        {
            get => this._vertex["Name"].ToString();
        }
        internal ProcessedParameter(ProcessedObject parent, RevitParameter parameter, String value,String units)
        {
            this._parent = parent;
            this._owner = parent.Owner;
            if (this.Owner != null)
            {
                // The record stores parameter.NameInDb as Name, so the Name property, and
                // AddParameter's name keys, return that value.
                this._vertex = this.Owner.Database.Create.Vertex("ProcessedParameters")
                               .Set("Name", parameter.NameInDb)
                               .Set("Description", parameter.Description)
                               .Set("Definition", parameter.Definition)
                               .Set("Value", value)
                               .Set("Units",units)
                               .Run();
                // Links the object to the new record; ByProcessedObject follows this edge to load
                // the parameters back.
                this.Owner.Database.Create.Edge("HasProcessedParameter")
                               .From(parent.ORID)
                               .To(this._vertex.ORID)
                               .Run();
            }
        }
        internal ProcessedParameter(ProcessedObject parent , ODocument vertex)
        {
            this._owner = parent.Owner;
            this._vertex = vertex;
            this._parent = parent;
        }
        public static ProcessedParameter ByRevitParam(ProcessedObject ProcessedObject, RevitParameter Parameter, String Value,String Units)
        {
            // Only the object and the parameter are checked; Value and Units are stored as given.
            if(ProcessedObject == null || Parameter== null)
            {
                throw new System.InvalidOperationException("ProcessedObject or Parameter is null");
            }
            return new ProcessedParameter(ProcessedObject, Parameter,Value,Units);
        }
        [MultiReturn("ProcessedParameters", "Errors")]
        public static Dictionary<String, Object> ByProcessedObject (ProcessedObject Object)
        {
            // Builds the query text directly from the object's record id.
            String sql = "traverse out(\"HasProcessedParameter\") from " + Object.ORID.RID;
            List<ODocument> processedParameters = Object.Owner.Database.Query(sql);
            List<String> errors = new List<String>();
            List<ProcessedParameter> Parameters = new List<ProcessedParameter>();

            // The traversal starts at the object, so an empty result means the object record
            // itself was not found.
            if(processedParameters.Count == 0)
            {
                errors.Add(String.Format("ProcessedObject {0} missing in database",Object.ORID.RID));
            }
            else
            {
                // The traversal lists the object first, so removing it leaves only the parameter
                // records.
                if (processedParameters[0].OClassName == "ProcessedObjects") processedParameters.RemoveAt(0);
            
                if(processedParameters.Count == 0)
                {
                    errors.Add($"{Object.ORID.RID} has no processed parameters in database");
                }
                else
                {
                    // Every remaining record is wrapped in order, and errors are returned in the
                    // output rather than thrown.
                    foreach(ODocument processedParam in processedParameters)
                    {
                        ProcessedParameter processedParameter = new ProcessedParameter(Object, processedParam);
                        Parameters.Add(processedParameter);
                    }
                }
            }
            return new Dictionary<string, object> { { "ProcessedParameters", Parameters }, { "Errors", errors } };
        }
    }
}
