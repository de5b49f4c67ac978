/*
 * Computes a JSON diff as the properties of the new object whose name or value differs from the
 * old object's property of the same name, always leaving out "aps". A property missing from the
 * old object has a null counterpart, so the comparison gives false and the property is included.
 * Properties present only in the old object are not reported. For example, old {a:1,b:2} and new
 * {a:1,b:3,c:4} give {b:3,c:4}. The generic overloads convert their inputs with
 * JObject.FromObject, and the old, new and diff JSON are all logged at debug level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Elratix.APSCommon.WebApi;


namespace Elratix.SolvaFen.ProvisioningGateway
{
      public static class JsonHelper
      {
            private static readonly IEqualityComparer<JToken> Comparer = new JTokenEqualityComparer();

            public static JObject GetDiff<T>(T oldObj, T newObj)
            {
                  return GetDiff(JObject.FromObject(oldObj), JObject.FromObject(newObj));
            }

            public static JObject GetDiff<T>(JObject oldObjJson, T newObj)
            {
                  return GetDiff(oldObjJson, JObject.FromObject(newObj));
            }

            public static JObject GetDiff<T>(T oldObj, JObject newObjJson)
            {
                  return GetDiff(JObject.FromObject(oldObj), newObjJson);
            }

            public static JObject GetDiff(JObject oldObjJson, JObject newObjJson)
            {
                  var diff = new JObject(
                                  newObjJson.
                                        Properties().
                                        Where(property => property.Name != "aps").
                                        Where(property => ! Comparer.Equals(property, oldObjJson.Property(property.Name))).
                                        Cast<object>().
                                        ToArray()
                                  );

                  LogHelper.Debug(oldObjJson.ToString());
                  LogHelper.Debug(newObjJson.ToString());
                  LogHelper.Debug(diff.ToString());

                  return diff;
            }


      }
}
