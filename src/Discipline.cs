/*
 * Wraps "Disciplines" vertices for Dynamo in the same way design phases are handled. ByJSON
 * creates a discipline when the ORID is "NEW", in any case, and no record with that name exists.
 * Otherwise it loads the record by id and updates it through the inherited Update. Messages are
 * returned next to the result instead of being thrown. ByDatabase wraps every stored discipline.
 */
using Autodesk.DesignScript.Runtime;
using Newtonsoft.Json;
using Orient.Client;
using System;
using System.Collections.Generic;

namespace BIMBook
{
    public class Discipline : baseItem
    {
        #region constructor 
        /// <summary>
        /// Wraps an existing record without touching the database.
        /// </summary>
        internal Discipline(Book Book, ODocument DisciplineDoc) : base(Book, DisciplineDoc)
        {
        }

        /// <summary>
        /// Writes a new vertex only when the book has an owner; otherwise _vertex stays null.
        /// </summary>
        internal Discipline(Book Book, JSONbaseItemDef Definition) : base(Book)
        {
            _vertex = null;
            if (Owner != null)
            {
                _vertex = Owner.Database.Create.Vertex("Disciplines")
                    .Set("Name", Definition.Name)
                    .Set("Description", Definition.Description)
                    .Run();
            }
        }
        #endregion
        #region static methods
        [MultiReturn("Discipline", "Errors")]
        public static Dictionary<string, Object> ByJSON(Book Book, string JSON)
        {
            List<string> errMsgs = new List<string>();
            List<ODocument> objList = null;
            Discipline Discipline = null;
            // Only the first failing check adds a message, and the result then stays null.
            if (Book == null) errMsgs.Add("Book is null");
            else
                if (JSON == null) errMsgs.Add("JSON empty");
            else
            {
                JSONbaseItemDef def = JsonConvert.DeserializeObject<JSONbaseItemDef>(JSON);
                if (def == null) errMsgs.Add("JSON empty");
                else if (def.ORID.ToUpper().Equals("NEW"))
                {
                    // Name is the duplicate test for new disciplines. A match makes the method
                    // return null silently instead of reusing that record.
                    objList = Book.Database.Select().From("Disciplines").Where("Name").Equals(def.Name).ToList();
                    if (objList.Count == 0)
                    {
                        try
                        {
                            Discipline = new Discipline(Book, def);
                        }
                        catch (Exception e)
                        {
                            Discipline = null;
                            errMsgs.Add(e.Message);
                        }
                    }
                }
                else
                {
                    objList = Book.Database.Select().From("Disciplines").Where("@rid").Equals(new ORID(def.ORID)).ToList();
                    // No record with the given id also yields null with no message.
                    if (objList.Count > 0)
                    {
                        Discipline = new Discipline(Book, objList[0]);
                        try
                        {
                            Discipline.Update(def);
                        }
                        catch (Exception e)
                        {
                            errMsgs.Add(e.Message);
                        }

                    }
                }
            }
            return new Dictionary<string, object>
            {
                {"Discipline", Discipline },
                {"Errors", errMsgs }
            };
        }

        /// <summary>
        /// Reads every discipline vertex; a null Book throws NullReferenceException.
        /// </summary>
        public static List<Discipline> ByDatabase(Book Book)
        {
            List<ODocument> DisciplinesDocsList = Book.Database.Select().From("Disciplines").ToList();
            List<Discipline> DisciplineList = new List<Discipline>();
            foreach (ODocument disciplineDoc in DisciplinesDocsList)
            {
                DisciplineList.Add(new Discipline(Book, disciplineDoc));
            }
            return DisciplineList;
        }
        #endregion

    }
}
