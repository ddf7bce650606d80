/*
 * Represents one version of a processed model, stored as a VersionKnots vertex that its model
 * reaches by a Version edge. One constructor writes a new vertex with push data and links it to
 * the optional design phase, discipline and project option. The other wraps an existing vertex and
 * rebuilds those three links by following its outgoing edges and sorting the targets by class.
 * Latest finds the model's version vertices and wraps the one with the newest push time. Major and
 * Minor are read from the vertex on each access.
 */
using Autodesk.DesignScript.Runtime;
using Orient.Client;
using System;
using System.Collections.Generic;

namespace BIMBook
{
    public class ModelVersion
    {
        private ProcessedModel _parent;
        private Book _owner;
        /// <summary>
        /// ORID, Major and Minor read straight from this record, so it must be set before they are
        /// used.
        /// </summary>
        private ODocument _vertex;
        private DesignPhase _designPhase;
        private Discipline _discipline;
        private ProjectOption _modelOption;
        public Book Owner
        {
            get => this._owner;
        }
        public ORID ORID
        {
            get => this._vertex.ORID;
        }
        public short Major
        {
            get => (short)this._vertex["Major"];
        }
        public short Minor
        {
            get => (short)this._vertex["Minor"];
        }
        public DesignPhase DesignPhase
        {
            get => this._designPhase;
        }
        public Discipline Discipline
        {
            get => this._discipline;
        }
        public ProjectOption ProjectOption
        {
            get => this._modelOption;
        }
        internal ModelVersion(ProcessedModel Model, short Major, short Minor, string VersionGuid, DateTime VersionTime, DesignPhase DesignPhase, Discipline Discipline, ProjectOption ModelOption)
        {
            this._owner = Model.Owner;
            this._parent = Model;
            this._designPhase = DesignPhase;
            this._discipline = Discipline;
            this._modelOption = ModelOption;
            if(this._owner != null)
            {
                // PushTime takes the caller's VersionTime rather than the clock, so Latest orders
                // versions by these supplied times. IsFullyProcessed starts false;
                // ProcessedModel.PostProcess sets it true, and UnfinishedByBook looks for false.
                this._vertex = this._owner.Database.Create.Vertex("VersionKnots")
                              .Set("PushGuid",VersionGuid)
                              .Set("PushTime",VersionTime)
                              .Set("PushUser",Environment.UserName)
                              .Set("Major",Major)
                              .Set("Minor",Minor)
                              .Set("IsFullyProcessed",false)
                              .Run();
                // The Version edge runs from the model to this version, which is the direction
                // Latest follows through its out and in fields.
                if (this._vertex != null)
                    this._owner.Database.Create.Edge("Version")
                                    .From(this._parent.ORID)
                                    .To(this._vertex.ORID)
                                    .Run();
                if(DesignPhase != null)
                    this._owner.Database.Create.Edge("NeededFor")
                                    .From(this._vertex.ORID)
                                    .To(DesignPhase.ORID)
                                    .Run();
                if(Discipline != null)
                    this._owner.Database.Create.Edge("RequestedBy")
                                    .From(this._vertex.ORID)
                                    .To(Discipline.ORID)
                                    .Run();
                // The project option uses the same RequestedBy label as the discipline, and the
                // loading constructor tells the two apart by the target's class rather than by the
                // edge label.
                if(ModelOption != null)
                    this._owner.Database.Create.Edge("RequestedBy")
                                    .From(this._vertex.ORID)
                                    .To(ModelOption.ORID)
                                    .Run();
            }
        }
        internal ModelVersion(ProcessedModel Parent, ODocument Vertex)
        {
            this._parent = Parent;
            this._owner = Parent.Owner;
            this._vertex = Vertex;
            if(this._vertex != null)
            {
                // The result can also hold the start vertex itself; its class matches none of the
                // branches below, so it is skipped. If two targets share a class, the later one
                // wins.
                String sql = new OTraverse(Vertex.ORID)
                             .Out("RequestedBy","NeededWhen","NeededFor")
                             .ToString();
                List<ODocument> linkedDocs = this._owner.Database.Query(sql);
                foreach(ODocument doc in linkedDocs)
                {
                    if (doc.OClassName == "DesignPhases") this._designPhase = new DesignPhase(Parent.Owner, doc);
                    else if (doc.OClassName == "Disciplines") this._discipline = new Discipline(Parent.Owner, doc);
                    else if (doc.OClassName == "ModelOptions") this._modelOption = new ProjectOption(Parent.Owner, doc);
                }
            }
        }
        /// <summary>
        /// Orders the expanded versions by PushTime ascending and takes the last row, so the newest
        /// push wins; returns null when the model has no versions.
        /// </summary>
        public static ModelVersion Latest(ProcessedModel Model)
        {
            // The inner query expands the in end of every Version edge leaving the model, giving
            // its version vertices, and the outer one sorts them by PushTime.
            List<ODocument> vertices = Model.Owner.Database.Select()
                                            .From(new OSqlSelect().Select("EXPAND(in)")
                                            .From("Version")
                                            .Where("out")
                                            .Equals(Model.ORID))
                                            .OrderBy("PushTime")
                                            .ToList();
            if (vertices.Count == 0) return null;
            else return new ModelVersion(Model, vertices[vertices.Count - 1]);
        }
    }
}
