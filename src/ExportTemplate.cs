using System;
using System.Collections.Generic;
using Autodesk.DesignScript.Runtime;
using Newtonsoft.Json;
using Orient.Client;

namespace BIMBook
{
    /// <summary>
    /// Export Template
    /// </summary>
    public class ExportTemplate
    {
        /// <summary>
        /// Named export template. Its starting recipes live only in memory and are not saved by
        /// this class.
        /// </summary>
        private Book _owner;
        private ODocument _vertex;
        private List<Recipe> _startingRecipes=null;

        internal ExportTemplate(Book Book, ODocument Vertex)
        {
            _owner = Book;
            _vertex = Vertex;
        }

        /// <summary>
        /// ORID of the vertex
        /// </summary>
        public ORID ORID { get { return _vertex.ORID; } }

        /// <summary>
        /// Collection of recipes that should be included in the export
        /// </summary>
        internal List<Recipe> StartingRecipes { get { return _startingRecipes; } }

 
        /// <summary>
        /// Adds recipe to recipe collection in recipe template
        /// </summary>
        /// <param name="Recipe">Recipe that is to be added to recipe template</param>
        public void AddRecipe(Recipe Recipe)
        {
            // The list is created on first use, so StartingRecipes stays null until a recipe is
            // added. Duplicates are kept.
            if (_startingRecipes == null) _startingRecipes = new List<Recipe>();
            _startingRecipes.Add(Recipe);
        }

        /// <summary>
        /// Returns an export template by name
        /// </summary>
        /// <param name="Book">Book</param>
        /// <param name="TemplateName">Name of template</param>
        /// <returns></returns>
        public static ExportTemplate ByName(Book Book, string TemplateName)
        {
            var Templates=Book.Database.Select()
                .From("ExportTemplates")
                .Where("Name").Equals(TemplateName)
                .ToList();
            // If several templates share the name, the first one returned by the query is used.
            // Returns null when none matches.
            if (Templates.Count > 0)
                return new ExportTemplate(Book, Templates[0]);
            return null;
        }
    }
}
