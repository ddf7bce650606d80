// Stand-in for Dynamo's Autodesk.DesignScript.Runtime attributes (DynamoServices), which no registry
// here serves. Dynamo reads them when it builds its node library; here they only carry their values.
using System;

namespace Autodesk.DesignScript.Runtime
{
    [AttributeUsage(AttributeTargets.All)]
    public class IsVisibleInDynamoLibraryAttribute : Attribute
    {
        public IsVisibleInDynamoLibraryAttribute(bool visible) { Visible = visible; }
        public bool Visible { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MultiReturnAttribute : Attribute
    {
        public MultiReturnAttribute(params string[] returnKeys) { ReturnKeys = returnKeys; }
        public string[] ReturnKeys { get; }
    }
}
