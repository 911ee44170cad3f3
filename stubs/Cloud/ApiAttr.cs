// Stand-in for the platform: the attribute that names an API group (class) or an API (method).
using System;

namespace Cloud.Public
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ApiAttr : Attribute
    {
        public string Name { get; }
        public string Description { get; }

        public ApiAttr(string title)
        {
            Description = title;
        }

        public ApiAttr(string apiName, string description)
        {
            Name = apiName;
            Description = description;
        }
    }
}
