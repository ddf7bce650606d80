/*
 * Wraps a vertex of the OrientDB class "Recipes" inside a tree. Child recipes hang from a parent
 * through "Child" edges, and a recipe is attached to an export template through a "HasRecipe" edge
 * that carries the Aggregate and ShowDetail flags. One constructor creates the vertex and its
 * edges; the other loads an existing vertex and, when asked, its whole subtree ordered by
 * Wildcard. ByJSON creates or updates a recipe from a JSON definition and links it to a named
 * template or parent recipe, walking up from a parent to find its template. On a loaded tree,
 * FindChild descends by wildcard prefixes to the deepest matching recipe, and AddIngredient groups
 * processed ingredients by code on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Runtime;
using Orient.Client;
using Newtonsoft.Json;     

namespace BIMBook
{
    //  In the OrientDB database, the Recipes class is a vertex in the BIM Book Database, associated with:
    //  - one or more Ingredients, which each can have a Calculation.
    //  - zero or more (Child) RECIPES (i.e. a tree structure)


    public class Recipe
    {
        /// <summary>
        /// Book whose Database is used for all queries and edge creation.
        /// </summary>
        Book _owner;

        /// <summary>
        /// Backing Recipes document; the Wildcard, Code and Name properties read it each time they
        /// are accessed.
        /// </summary>
        ODocument _vertex;

        /// <summary>
        /// Null for a recipe loaded or created without a parent.
        /// </summary>
        Recipe _parent;
        ExportTemplate _template;

        List<Recipe> _children;
        /// <summary>
        /// Flags copied from the incoming HasRecipe edge by the loading constructor; the creating
        /// constructor leaves them false.
        /// </summary>
        bool _aggregate, _showDetail;

        /// <summary>
        /// Keyed by code, with a list so several processed ingredients can share one code; it stays
        /// null until AddIngredient runs.
        /// </summary>
        Dictionary<string, List<ProcessedIngredient>>
            _ingredients;

        internal Recipe Parent
        {
            get { return _parent; }
        }

        internal ORID ORID            {                get { return _vertex.ORID; } 
        }
        internal string Wildcard
        {
            get{return _vertex["Wildcard"].ToString();}
        }
        internal string Code
        {
            get{return _vertex["Code"].ToString();}
        }
        internal string Name
        {
            get { return _vertex["Name"].ToString(); }
        }
        internal Dictionary<string, List<ProcessedIngredient>> Ingredients
        {
            get { return _ingredients; }
        }
        /// <summary>
        /// False for both a null and an empty list. Only the loading constructor with StepThrough
        /// fills _children.
        /// </summary>
        internal bool HasChildren
        {
            get { if (_children == null) return false;
                else if (_children.Count == 0) return false;
                else return true;
            }
        }

        internal bool HasIngredients
        {       get
            {
                if (_ingredients == null) return false;
                else if (_ingredients.Count == 0) return false;
                else return true;
            }
        }

        /// <summary>
        /// True only when this recipe has a parent and is not that parent's last child, meaning a
        /// later sibling exists.
        /// </summary>
        internal bool HasSiblings
        {
            get
            {
                if (_parent == null) return false;
                else if (_parent.GetType() == typeof(ExportTemplate))
                    return false;
                else
                    return !_parent.IsLastChild(this);
            }
        }

        /// <summary>
        /// Together with NextSibling, this gives the next node of a depth-first walk without any
        /// index bookkeeping.
        /// </summary>
        internal Recipe FirstChild
        {
            get
            {
                if (_children == null)
                    return null;
                else if (_children.Count == 0)
                    return null;
                else
                    return _children[0];
            }
        }

        /// <summary>
        /// The HasSiblings guard keeps Next from being asked for the entry after the last child,
        /// which would be out of range.
        /// </summary>
        internal Recipe NextSibling
        {
            get
            {
                if (!HasSiblings)
                    return null;
                else
                    return _parent.Next(this);
            }
        }

        /// <summary>
        /// IndexOf matches by reference here, so Sibling must be the same object held in _children.
        /// </summary>
        internal Recipe Next(Recipe Sibling)
        {
            return _children[_children.IndexOf(Sibling) + 1];
        }

        bool IsLastChild(Recipe header)
        {
            return _children.Last() == header;
        }

        /// <summary>
        /// Stores Code, Name, Wildcard and Show on the vertex. Aggregate and ShowDetail go on the
        /// HasRecipe edge from the template instead. Each link is made only when its template or
        /// parent is given, and with a null Book nothing is written.
        /// </summary>
        internal Recipe(
            Book Book,
            ExportTemplate Template,
            Recipe Parent,
            RecipeDefinition Definition)
        {

            _owner = Book;
            _vertex = null;

            _template = Template;
            _parent = Parent;

            if(_owner != null)
            {
                // Make the Recipe instance
                _vertex = _owner.Database
                    .Create
                    .Vertex("Recipes")
                    .Set("Code", Definition.Code)
                    .Set("Name", Definition.Name)
                    .Set("Wildcard", Definition.Wildcard)
                    .Set("Show", Definition.Show)
                    .Run();

                // Link to template
                if(_vertex != null && _template != null)
                {
                    _owner.Database
                        .Create
                        .Edge("HasRecipe")
                        .Set("Aggregate", Definition.Aggregate)
                        .Set("ShowDetail", Definition.ShowDetail)
                        .From(_template.ORID)
                        .To(_vertex.ORID)
                        .Run();
                }

                // Link to parent recipe
                if(_vertex != null && _parent != null)
                {
                    _owner.Database
                        .Create
                        .Edge("Child")
                        .From(_parent.ORID)
                        .To(_vertex.ORID )
                        .Run();
                }
            }
            
        }

        /// <summary>
        /// Reads the flags from the first HasRecipe edge pointing at this vertex, and both stay
        /// false when there is none. With StepThrough, it builds every child with this recipe as
        /// parent and the same template and flag, so the whole subtree is loaded.
        /// </summary>
        internal Recipe(
            Book Book,
            ExportTemplate Template,
            Recipe Parent,
            ODocument Vertex,
            bool StepThrough)
        {
            _owner = Book;
            _vertex = Vertex;
            _template = Template;
            _parent = Parent;

            _aggregate = false;
            _showDetail = false;

            List<ODocument> result = Book.Database.Select()
                .From("HasRecipe")
                .Where("in").Equals(Vertex.ORID)
                .ToList();
            if(result.Count > 0)
            {
                // The unboxing casts need both edge fields to hold booleans, otherwise they throw.
                _aggregate = (bool)result[0]["Aggregate"];
                _showDetail = (bool)result[0]["ShowDetail"];
            }


            if (StepThrough)
            {

                // Expand(in) turns the Child edges leaving this vertex into the child vertices.
                // Ordering by Wildcard decides which child FindChild tries first.
                List<ODocument> children = _owner.Database.Select("Expand(in)")
                    .From("Child")
                    .Where("out").Equals(ORID)
                    .OrderBy("Wildcard")
                    .ToList();

                if (children.Count > 0)
                {
                    foreach (var doc in children)
                    {
                        Recipe r = new Recipe(Book, Template, this, doc, StepThrough);
                        if (_children == null) _children = new List<Recipe>();
                        _children.Add(r);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites only the four vertex fields; the Aggregate and ShowDetail stored on the
        /// HasRecipe edge stay as they are.
        /// </summary>
        internal void Update(RecipeDefinition Definition)
        {
            _owner.Database
                .Update(_vertex.ORID)
                .Set("Code", Definition.Code)
                .Set("Name", Definition.Name)
                .Set("Wildcard", Definition.Wildcard)
                .Set("Show", Definition.Show)
                .Run();




        }

        /// <summary>
        /// Dynamo node with outputs "Recipes" and "Errors". Most failures are reported in the list
        /// instead of thrown.
        /// </summary>
        [MultiReturn(new[] { "Recipes", "Errors" })]
        public static Dictionary<string, object> ByJSON(Book Book, string JSON)
        {
            List<string> errors = new List<string>();

            List<ODocument> result = null;

            Recipe r = null;

            // A null Book or JSON adds one error and returns a null recipe.
            if (Book == null)
                errors.Add("Book is null");
            else
            if (JSON == null)
                errors.Add("JSON empty");
            else
            {
                // Get Database
                ODatabase db = Book.Database;

                // Convert json 
                RecipeDefinition definition = JsonConvert.DeserializeObject<RecipeDefinition>(JSON);

                // Assume we should make a new one (or add new stands)
                bool missing = false;

                // Get recipe
                if (definition.ORID.ToUpper().Equals("NEW"))
                {
                    // With "NEW", Code serves as the unique key: an existing recipe with the same
                    // Code ends the call early with an error and a null recipe.
                    result = db.Select()
                        .From("Recipes")
                        .Where("Code").Equals(definition.Code)
                        .ToList();

                    if (result.Count > 0)
                    {
                        // The existing recipe is left as it is: nothing is updated or relinked.
                        errors.Add(string.Format("Recipe {0} already in database!", definition.Code));
                        return new Dictionary<string, object>
                        { { "Recipes", r }, { "Errors", errors } };
                    }
                    else
                        missing = true;
                }
                else
                {
                    // An unknown RID is reported and a new recipe is created, and it gets a new
                    // RID.
                    result = db.Select()
                        .From("Recipes")
                        .Where("@rid").Equals(definition.ORID)
                        .ToList();

                    if (result.Count == 0)
                    {
                        errors.Add(string.Format("Missing recipe in database. {0} should be available!, recreated", definition.ORID));
                        missing = true;
                    }
                }

                ExportTemplate template;
                Recipe parentRecipe;

                if (missing)
                {
                    try
                    {
                        // Created with no template or parent, so no edges are made here; the
                        // linking below adds them.
                        r = new Recipe(
                            Book,
                            null,    // <- template
                            null,    // <- parent
                            definition);
                    }
                    catch (Exception e)
                    {
                        r = null;
                        errors.Add(e.Message);
                    }
                }
                else
                {
                    // Found the recipe -> update
                    r = new Recipe(Book, null, null, result[0], false);

                    try
                    {
                        // Re-attaching an existing recipe directly to a template removes all
                        // incoming Child edges first, so it becomes top-level under that template.
                        r.Update(definition);

                        if (definition.RecipeLink == "-" && definition.Template != "-")
                        {
                            // delete old parent links
                            result = db.Select()
                                .From("Child")
                                .Where("in")
                                .Equals(r.ORID)
                                .ToList();
                            if(result.Count > 0)
                            {
                                // delete previous link if any
                                foreach(var doc in result)
                                {
                                    // Each Child edge is removed by its two endpoints, read from
                                    // the edge's out and in fields.
                                    db.Delete.Edge()
                                        .From((ORID)doc["out"])
                                        .To((ORID)doc["in"])
                                        .Run();
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        errors.Add(e.Message);
                    }
                }


                // Link with template or parent Recipe

                template = null;
                parentRecipe = null;
                // A Template of "-" means the recipe goes under the parent recipe whose Code is
                // RecipeLink.
                if(definition.Template != "-")
                {
                    List<ODocument> resultcls = db.Select()
                        .From("ExportTemplates")
                        .Where("Name")
                        .Equals(definition.Template)
                        .ToList();
                    if (resultcls.Count == 0)
                    {
                        errors.Add(string.Format("Template {0} not found in database", definition.Template));
                    }
                    else
                    {
                        // The first template with the given Name is used.
                        template = new ExportTemplate(Book, resultcls[0]);
                    }
                }
                else
                {
                    // Link to recipe
                    List<ODocument> resultrcp = db.Select()
                        .From("Recipes")
                        .Where("Code")
                        .Equals(definition.RecipeLink)
                        .ToList();

                    if (resultrcp.Count == 0)
                    {
                        errors.Add(string.Format("Parent recipe {0} not found in database", definition.RecipeLink));
                    }
                    else
                    {
                        // The parent is loaded without children because only its RID is needed.
                        parentRecipe = new Recipe(Book, null, null, resultrcp[0], false);

                        // Go recursive until template is found
                        string query = new OTraverse(resultrcp[0].ORID)
                            .In("Child", "HasRecipe")
                            .WhereClass("ExportTemplates")
                            .ToString();
                        // The traversal follows Child and HasRecipe edges inward up to an
                        // ExportTemplates vertex. Example: T -HasRecipe-> R1 -Child-> R2 with
                        // parent R2 walks R2, R1, T and yields T.
                        resultrcp = db.Query(query);
                        if (resultrcp.Count == 0)
                        {
                            errors.Add(string.Format("Template for parent recipe {0} not found in database", definition.RecipeLink));
                        }
                        else
                        {
                            template = new ExportTemplate(Book, resultrcp[0]);
                        }
                    }
                }

                // If the creation above failed, r is null and nothing is linked.
                if(template != null && r != null)
                {
                    // Checks for an existing HasRecipe edge so repeated calls add none twice. A
                    // child recipe also gets such an edge to the root template found above.
                    result = db.Select()
                        .From("HasRecipe")
                        .Where("in").Equals(r.ORID)
                        .And("out").Equals(template.ORID)
                        .ToList();

                    // Only link to template of not already
                    if (result.Count == 0)
                    {
                        // Link element to template
                        db.Create
                            .Edge("HasRecipe")
                            .Set("Aggregate", definition.Aggregate)
                            .Set("ShowDetail", definition.ShowDetail)
                            .From(template.ORID)
                            .To(r.ORID)
                            .Run();
                    }

                    // This sits inside the template check, so no Child edge is made when the
                    // parent's template could not be found.
                    if(definition.RecipeLink != "-" &&
                        parentRecipe != null)
                    {
                        result = db.Select()
                            .From("Child")
                            .Where("in").Equals(r.ORID)
                            .And("out").Equals(parentRecipe.ORID)
                            .ToList();

                        if(result.Count == 0)
                        {
                            db.Create
                                .Edge("Child")
                                .From(parentRecipe.ORID)
                                .To(r.ORID)
                                .Run();
                        }
                    }
                }
            }
            return new Dictionary<string, object>
            { { "Recipes", r }, { "Errors", errors } };
        }

        /// <summary>
        /// A child matches when Code starts with its Wildcard minus the last character (ordinal
        /// comparison). Example: Wildcard "21*" gives prefix "21", so Code "21.3" descends into
        /// that child. FindChild never returns null, so the first matching child in Wildcard order
        /// decides, and with no match the current recipe is returned.
        /// </summary>
        internal Recipe FindChild(string Code)
        {
            bool found = false;
            int i = 0;
            if (_children != null)
            {
                while(!found && i < _children.Count)
                {
                    string wildcard = _children[i].Wildcard;
                    // Strip of end
                    wildcard = wildcard.Substring(0, wildcard.Length - 1);
                    // An empty Wildcard throws above, because Substring gets a negative length.
                    if(Code.StartsWith(wildcard, StringComparison.Ordinal))
                    {
                        Recipe r = _children[i].FindChild(Code);
                        if (r != null)
                            return r;
                    }
                    i++;
                }
            }

            return this ;
        }

        /// <summary>
        /// Appends to the list for Code, creating the dictionary and the list on first use; the
        /// same ingredient can be added more than once.
        /// </summary>
        internal void AddIngredient(ProcessedIngredient Ingredient, string Code)
        {
            if (_ingredients == null)
                _ingredients = new Dictionary<string, List<ProcessedIngredient>>();

            if (_ingredients.ContainsKey(Code))
            {
                _ingredients[Code].Add(Ingredient);
            }
            else
                _ingredients.Add(Code, new List<ProcessedIngredient>() { Ingredient });
        }
    }
}
