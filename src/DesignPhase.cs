/*
 * Wraps "DesignPhases" vertices so Dynamo can create, update and list design phases. ByJSON takes
 * an ORID of "NEW", in any letter case, as a request to create. Otherwise it loads the record by
 * id and applies the definition through the inherited Update. Problems are collected as messages
 * next to the result instead of being thrown. ByDatabase wraps every stored design phase.
 */
using Autodesk.DesignScript.Runtime;
using Newtonsoft.Json;
using Orient.Client;
using System;
using System.Collections.Generic;

namespace BIMBook
{
    public class DesignPhase : baseItem
    {
        #region constructor 
        /// <summary>
        /// Wraps an existing record without touching the database.
        /// </summary>
        internal DesignPhase(Book Book, ODocument DesignPhaseDoc) : base(Book, DesignPhaseDoc)
        {
        }

        /// <summary>
        /// Without an owner no vertex is written and _vertex stays null.
        /// </summary>
        internal DesignPhase(Book Book, JSONbaseItemDef Definition) : base(Book)
        {
            _vertex = null;
            if (Owner != null)
            {
                _vertex = Owner.Database.Create.Vertex("DesignPhases")
                    .Set("Name", Definition.Name)
                    .Set("Description", Definition.Description)
                    .Run();
            }
        }
        #endregion
        #region static methods
        [MultiReturn("DesignPhase", "Errors")]
        public static Dictionary<string, Object> ByJSON(Book Book, string JSON)
        {
            List<string> errMsgs = new List<string>();
            List<ODocument> objList = null;
            DesignPhase DesignPhase = null;
            // The checks run in order, and only the first failing one adds a message.
            if (Book == null) errMsgs.Add("Book is null");
            else
                if (JSON == null) errMsgs.Add("JSON empty");
            else
            {
                JSONbaseItemDef def = JsonConvert.DeserializeObject<JSONbaseItemDef>(JSON);
                if (def == null) errMsgs.Add("JSON empty");
                else if (def.ORID.ToUpper().Equals("NEW"))
                {
                    objList = Book.Database.Select().From("DesignPhases").Where("Name").Equals(def.Name).ToList();
                    // An existing phase with the same name means nothing is created. In that case
                    // the result is null with no message.
                    if (objList.Count == 0)
                    {
                        try
                        {
                            DesignPhase = new DesignPhase(Book, def);
                        }
                        catch (Exception e)
                        {
                            DesignPhase = null;
                            errMsgs.Add(e.Message);
                        }
                    }
                }
                else
                {
                    // An unknown id also yields a null result with no message.
                    objList = Book.Database.Select().From("DesignPhases").Where("@rid").Equals(new ORID(def.ORID)).ToList();
                    if (objList.Count > 0)
                    {
                        DesignPhase = new DesignPhase(Book, objList[0]);
                        try
                        {
                            DesignPhase.Update(def);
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
                {"DesignPhase", DesignPhase },
                {"Errors", errMsgs }
            };
        }

        /// <summary>
        /// One wrapper per stored vertex, in the order the query returns them; a null Book throws
        /// NullReferenceException.
        /// </summary>
        public static List<DesignPhase> ByDatabase(Book Book)
        {
            List<ODocument> DesignPhasesDocsList = Book.Database.Select().From("DesignPhases").ToList();
            List<DesignPhase> DesignPhaseList = new List<DesignPhase>();
            foreach (ODocument designphaseDoc in DesignPhasesDocsList)
            {
                DesignPhaseList.Add(new DesignPhase(Book, designphaseDoc));
            }
            return DesignPhaseList;
        }
        #endregion

    }
}
