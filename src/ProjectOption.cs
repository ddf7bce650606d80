/*
 * Wraps a ModelOptions vertex as a project option. One constructor adopts an existing document and
 * the other creates a vertex from a JSON definition. ByJSON chooses between creating and updating
 * based on the definition's ORID.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Orient.Client;
using Autodesk.DesignScript.Runtime;

namespace BIMBook
{
    /// <summary>
    /// Project definition in a model
    /// </summary>
    public class ProjectOption : baseItem
    {
        internal ProjectOption(Book Book, ODocument ModelOptionDoc) : base(Book, ModelOptionDoc)
        {
        }

        /// <summary>
        /// Creates a ModelOptions vertex with the definition's name and description; with a null
        /// owner nothing is written and the vertex stays null.
        /// </summary>
        internal ProjectOption(Book Book, JSONbaseItemDef Definition) : base(Book)
        {
            _vertex = null;
            if (Owner!=null)
            {
                _vertex = Owner.Database.Create.Vertex("ModelOptions")
                    .Set("Name", Definition.Name)
                    .Set("Description", Definition.Description)
                    .Run();
            }
        }

        /// <summary>
        /// Creates a Model Option by JSON string. If ORID is new and no Model Option of the same name exists, a new Model Option is created.
        /// Otherwise the Model Option with the given ORID is updated.
        /// </summary>
        /// <param name="Book">Book of Models</param>
        /// <param name="JSON">Model Option Definition In JSON</param>
        /// <returns name="ModelOption">Model Option</returns>
        /// <returns name="Errors">Errors</returns>
        [MultiReturn(new[] { "ModelOption", "Errors" })]
        static public Dictionary<string, Object> ByJSON(Book Book, string JSON)
        {
            var Errors = new List<string>();
            List<ODocument> FoundDocs = null;
            ProjectOption DefinedModelOption = null;
            if (Book == null) Errors.Add("Book is null");
            else if (JSON == null) Errors.Add("JSON empty");
            else
            {
                var Definition = JsonConvert.DeserializeObject<JSONbaseItemDef>(JSON);
                // JSON text that deserializes to null, such as the literal null, is reported like
                // missing JSON.
                if (Definition == null) Errors.Add("JSON empty");
                else if (Definition.ORID.ToUpper().Equals("NEW"))
                {
                    FoundDocs = Book.Database.Select()
                        .From("ModelOptions")
                        .Where("Name").Equals(Definition.Name)
                        .ToList();
                    // A new option is created only when no option of the same name exists; when
                    // one does, the result is null with no error, so names are not duplicated.
                    if (FoundDocs.Count == 0)
                    {
                        try
                        {
                            DefinedModelOption = new ProjectOption(Book, Definition);
                        }
                        catch (Exception ex)
                        {
                            DefinedModelOption = null;
                            Errors.Add(ex.Message);
                        }
                    }
                }
                else
                {
                    // Any ORID other than NEW is converted to an ORID and the option is read by
                    // @rid.
                    FoundDocs = Book.Database.Select()
                        .From("ModelOptions")
                        .Where("@rid").Equals(new ORID(Definition.ORID))
                        .ToList();
                    // An unknown ORID leaves the result null without an error; an update failure
                    // keeps the option but adds the message.
                    if (FoundDocs.Count > 0)
                    {
                        DefinedModelOption = new ProjectOption(Book, FoundDocs[0]);
                        try
                        {
                            DefinedModelOption.Update(Definition);
                        }
                        catch (Exception ex)
                        {
                            Errors.Add(ex.Message);
                        }
                    }
                }
            }
            // Both keys are present in the result; ModelOption may be null.
            return new Dictionary<string, object>
            {
                { "ModelOption", DefinedModelOption },
                { "Errors", Errors }
            };
        }
    }

}
