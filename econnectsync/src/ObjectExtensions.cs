/*
 * Converts between objects and name-to-value dictionaries by reflection. AsDictionary reads each
 * property picked by the binding flags into a dictionary keyed by property name, and ToObject
 * builds a new instance and writes each dictionary entry into the property of the same name.
 */
namespace econnect.sync
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    public static class ObjectExtensions
    {
        /// <summary>
        /// Converts an object to a dictionary of its property values.
        /// </summary>
        /// <returns>Dictionary&lt;System.String, System.Object&gt;.</returns>
        public static IDictionary<string, object> AsDictionary(this object source, BindingFlags bindingAttr = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance)
        {
            // By default only public instance properties declared on the runtime type itself are
            // read, so inherited properties are left out unless other flags are passed.
            return source.GetType().GetProperties(bindingAttr).ToDictionary
            (
                propInfo => propInfo.Name,
                propInfo => propInfo.GetValue(source, null)
            );

        }

        /// <summary>
        /// Converts object to specified type.
        /// </summary>
        public static T ToObject<T>(this IDictionary<string, object> source)
            where T : class, new()
        {
            T someObject = new T();
            var someObjectType = someObject.GetType();

            foreach (var item in source)
            {
                // A key with no matching public property makes GetProperty return null, so this
                // line throws; a value of the wrong type makes SetValue throw.
                someObjectType.GetProperty(item.Key).SetValue(someObject, item.Value, null);
            }

            return someObject;
        }
    }
}
