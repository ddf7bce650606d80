using System;
using System.Collections.Generic;
using Orient.Client;
using Xunit;

// The stand-in database is shared by the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BIMBook.Tests
{
    /// <summary>
    /// Each test starts on an emptied database and stores, as the database administrator would,
    /// what no node creates.
    /// </summary>
    public abstract class Admin : IDisposable
    {
        protected const string BookName = "Test Cookbook";
        protected readonly ODatabase Db = new ODatabase("localhost", 2424, "BIMBook", ODatabaseType.Graph, "root", "");

        protected Admin() { Db.Empty(); }

        public void Dispose() { Db.Dispose(); }

        protected ODocument Vertex(string className, params object[] fields)
        {
            var create = Db.Create.Vertex(className);
            for (int i = 0; i < fields.Length; i += 2) create.Set((string)fields[i], fields[i + 1]);
            return create.Run();
        }

        protected Book OpenBook(string name = BookName)
        {
            Vertex("BIMCookBooks", "Name", name, "Description", "cost cookbook");
            return Book.ByName(name, "localhost", 2424, "root", "");
        }
    }
}
