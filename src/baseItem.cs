/*
 * Base for items backed by a database record whose owner is either an ODatabase or a Book;
 * Database resolves both to the connection that Update writes through, while Owner gives only a
 * Book.
 */
using Orient.Client;


namespace BIMBook
{
    public class baseItem
    {
        
        internal ODocument _vertex;
        private baseItem _parent;
        private object _owner;
        internal baseItem Parent
        {
            get
            {
                return _parent;
            }
        }
        internal ORID ORID
        {
            get
            {
                return _vertex.ORID;
            }
        }
        internal ODatabase Database
        {
            get
            {
                // Only an owner of exactly type ODatabase is used directly; any other owner is
                // cast to Book and its Database returned.
                if (_owner == null) return null;
                else if (_owner.GetType() == typeof(ODatabase)) return (ODatabase)_owner;
                else return ((Book)_owner).Database;
            }
        }
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        internal baseItem(ODatabase Owner)
        {
            _owner = Owner;
            _vertex = null;
        }
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        internal baseItem(Book Owner)
        {
            _owner = Owner;
            _vertex = null;
        }
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        internal baseItem(Book Owner, ODocument Vertex)
        {
            _owner = Owner;
            _vertex = Vertex;
        }
        internal void SetParent(baseItem parent)
        {
            _parent = parent;
        }
        public Book Owner
        {
            get
            {
                // Null when the item is owned by a database directly.
                if (_owner.GetType() == typeof(Book)) return (Book)_owner;
                else return null;
            }
        }
        public string Name
        {
            get
            {
                // Name and Description need a vertex; with none they throw NullReferenceException.
                return _vertex["Name"].ToString();
            }
        }
        public string Description
        {
            get
            {
                return _vertex["Description"].ToString();
            }
        }

        internal void Update(JSONbaseItemDef Definition)
        {
            // Writes Name and Description to the item's record; needs a vertex, since ORID reads
            // it.
            if (_owner != null)
            {
                this.Database.Update(this.ORID)
                 .Set("Name", Definition.Name)
                 .Set("Description", Definition.Description)
                .Run();
            }
        }
    }
}
