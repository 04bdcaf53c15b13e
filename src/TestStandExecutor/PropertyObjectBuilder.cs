/*
 * Sets string key/value pairs on a TestStand property object, inserting any property that does not
 * yet exist. When no base object is given, a new empty container is created from the environment's
 * engine.
 */
using System;
using System.Collections.Generic;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Utility;

namespace NationalInstruments.Skyline.TestStandExecutor
{
    internal class PropertyObjectBuilder
    {
        private ExecuteCommandOptions _options;
        private TestStandEnvironment _environment;

        public PropertyObjectBuilder(TestStandEnvironment environment, ExecuteCommandOptions options)
        {
            _options = options;
            _environment = environment;
        }

        // Takes a raw property object and shoves the key/property into the base object.
        public PropertyObject Build(PropertyObject baseObject, IEnumerable<KeyValuePair<string, string>> properties)
        {
            // A new container is unnamed, with no array flag and no options.
            PropertyObject propertyObject = baseObject ?? _environment.ApplicationManager.GetEngine().NewPropertyObject(
                                               PropertyValueTypes.PropValType_Container,
                                               false,
                                               "",
                                               0);
            foreach (KeyValuePair<string, string> keyValuePair in properties)
            {
                // PropOption_InsertIfMissing creates the property when the key is absent. Without
                // it, setting a new key would fail.
                propertyObject.SetValString(keyValuePair.Key, (int)PropertyOptions.PropOption_InsertIfMissing, keyValuePair.Value);
                // Reads _options unconditionally, so the builder needs non-null options.
                if (_options.Verbose)
                {
                    Console.WriteLine("Setting property " + keyValuePair.Key + "=" + keyValuePair.Value);
                }
            }

            return propertyObject;
        }
    }
}
