/*
 * Gathers the fixed names the program uses, grouped by role: database-level names, vertex class
 * names, edge class names and property keys. Every one is an internal const string, so the C#
 * compiler copies its value into each place that reads it, and it cannot change at run time. Two
 * enums sit beside them, ModelType and ParamDicOption. No class here has methods; the types only
 * hold values.
 */
using Autodesk.DesignScript.Runtime;


namespace BIMBook
{
    /// <summary>
    /// Names that belong to the database as a whole rather than to any one class or property.
    /// </summary>
    internal static class DatabaseConsts
    {
        internal const string dBName = "BIMBook";
        /// <summary>
        /// Unlike every other value in this file, this one contains a space.
        /// </summary>
        internal const string SELLEVELBase = "SELLEVEL Cookbook";
    }
    /// <summary>
    /// Names of vertex classes, one constant per kind. Each value is plural, while the identifiers
    /// are often singular or shortened, so the value is the string that actually gets used.
    /// </summary>
    internal static class VertexClassNames
    {
        /// <summary>
        /// Identifier and value differ here and in several entries below. When matching a name seen
        /// outside the code, search by the value.
        /// </summary>
        internal const string Book = "BIMCookBooks";
        
        internal const string Group = "RecipeGroups";
        internal const string Recipe = "Recipes";
        internal const string AggDef = "AggregateDefinitions";
        internal const string Parameters = "Parameters";
        internal const string RevitParams = "RevitParameters";
        internal const string Ingredient = "Ingredients";
        internal const string AggregateFunction = "AggregateFunctions";
        internal const string DesignPhase = "DesignPhases";
        internal const string Discipline = "Disciplines";
        internal const string ModelOption = "ModelOptions";
        internal const string Calculation = "Calculations";
        internal const string BIKnot = "BIKnots";
        internal const string ICKnot = "ICKnots";
        internal const string PModel = "ProcessedModels";
        internal const string ModelVersion = "VersionKnots";
        internal const string PIngredient = "ProcessedIngredients";
        internal const string PKnot = "ProcessedKnots";
        internal const string PGroup = "ProcessedGroups";
        internal const string PObject = "ProcessedObjects";
        internal const string PParameter = "ProcessedParameters";
        internal const string Template = "ExportTemplates";
    }

    /// <summary>
    /// Names of edge classes. Some identifiers here also exist in VertexClassNames with other
    /// values, so a reference must always be qualified by its class.
    /// </summary>
    internal static class EdgeClassNames
    { 
        internal const string DefRecipeParameter = "DefaultRecipeParameter";
        internal const string ModelParameter = "UsesModelParameter";
        internal const string ContainsGroup = "ContainsGroup";
        internal const string UnitedBy = "UnitedBy";
        internal const string NextUnitedBy = "NextUnitedBy";
        internal const string AggrOnParameter = "OnParameter";
        internal const string GroupsRecipe = "GroupsRecipe";
        internal const string Needs = "Needs";
        internal const string NeedsWhat = "NeedsWhat";
        internal const string AggregateUsing = "AggregateUsing";
        internal const string NeedsFor = "NeedsFor";
        internal const string Requestee = "Requestee";
        internal const string NeedsWhen = "NeedsWhen";
        internal const string MatchingOn = "MatchingOn";
        internal const string CalculatedBy = "CalculatedBy";
        internal const string DefinedBy = "DefinedBy";
        internal const string CalculatedWhen = "CaculatedWhen";
        internal const string CalculationRequestee = "CalculationRequestee";
        internal const string CalculationNeedsFor = "CalculationNeedsFor";
        internal const string UsesParam = "UsesParameter";
        internal const string HasProcModel = "HasProcessedModel";
        /// <summary>
        /// This differs from VertexClassNames.ModelVersion, which is VersionKnots, although the
        /// identifier is the same.
        /// </summary>
        internal const string ModelVersion = "Version";
        internal const string ContainsObject = "ContainsObject";
        internal const string AssociatedIngredient = "AssociatedIngredient";
        internal const string NeededWhen = "NeededWhen";
        internal const string BasedOnBIKnot = "BasedOnBIKnot";
        internal const string HasProcParam = "HasProcessedParameter";
        internal const string NeededFor = "NeededFor";
        internal const string RequestedBy = "RequestedBy";
        internal const string Child = "Child";
        internal const string RecipeLink = "HasRecipe";
        internal const string HasTemplate = "ExportedBy";

    }

    /// <summary>
    /// The attribute from Autodesk.DesignScript.Runtime keeps this enum out of the Dynamo library
    /// listing. Being internal, it is also usable only inside this assembly.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    internal enum ModelType
    {
        RVT,
        C3D
    }
    /// <summary>
    /// Property keys. Several values differ from their identifiers, so code that reads a property
    /// by its text must use the value shown.
    /// </summary>
    internal static class PropertyNames
    { 
        internal const string Name = "Name";
        internal const string Desc = "Description";
        internal const string AggregateAuto = "AggregateAuto";
        /// <summary>
        /// The value names something other than the identifier, so searching the code for the value
        /// text will not find this constant by its name.
        /// </summary>
        internal const string AggregateIngredients = "AggregateOnEstimateCode";
        internal const string Formula = "Formula";
        internal const string Constants = "Constants";
        internal const string Parameters = "Parameters";
        internal const string ParInFormula = "ParamInFormula";
        internal const string RecipeCode = "RecipeCode";
        internal const string MatchingValue = "MatchingValue";
        internal const string Remark = "Remarks";
        internal const string RecipeCodePrefix = "RecipeCodePrefix";
        internal const string RecipeCodeIndex = "RecipeCodeIndex";
        internal const string IsAction = "IsAction";
        internal const string SharedGuid = "SharedGuid";
        internal const string Units = "Units";
        internal const string Definition = "Definition";
        internal const string Calculation = "Calculation";
        internal const string MatchingParameter = "MatchingParameter";
        internal const string VarInFormula = "VariableInFormula";
        internal const string Results = "Results";
        internal const string Version = "Version";
        internal const string BIM360 = "BIM360Link";
        internal const string CADFile = "CADFile";
        internal const string FileGuid = "FileGuid";
        /// <summary>
        /// Inside PropertyNames the bare name ModelType resolves to this constant, the string Type,
        /// not to the ModelType enum declared above.
        /// </summary>
        internal const string ModelType = "Type";
        internal const string ObjectId = "ObjectId";
        internal const string Processed = "IsFullyProcessed";
        internal const string PushGuid = "PushGuid";
        internal const string PushTime = "PushTime";
        internal const string PushUser = "PushUser";
        internal const string Value = "Value";
        internal const string Major = "Major";
        internal const string Minor = "Minor";
        internal const string Code = "Code";
        internal const string Wildcard = "Wildcard";
        internal const string Show = "Show";
        /// <summary>
        /// Here and on the next line the value drops or changes a word of the identifier: Aggregate
        /// and ShowDetail.
        /// </summary>
        internal const string DoAggregate = "Aggregate";
        internal const string ShowDetails = "ShowDetail";
        internal const string AggregateDefinition = "AggregateDefinition";
        internal const string AggregateFuntion = "AggregateFuntion";
        internal const string Count = "Count";
        internal const string Key = "Key";
        internal const string Parameter = "Parameter";

    }

    /// <summary>
    /// Public and without the Dynamo visibility attribute, unlike ModelType, so code outside this
    /// assembly can pass either choice: by shared GUID or by name.
    /// </summary>
    public enum ParamDicOption
    { 
        bySharedGuid,
        byName
    }
}
