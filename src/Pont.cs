/*
 * Calls a Manager method chosen by name and returns its outcome as a JSON string. The name must
 * appear in Manager.METHODES_PAGE. Each incoming argument must match its parameter's type, and
 * missing optional parameters take their declared defaults. The result is serialized as {"r":
 * result}, and any rejection or exception becomes {"erreur": message}.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

internal static class Pont
{
    public static string Appeler(Manager m, string nom, object[] args)
    {
        object Erreur(string message) => new Dictionary<string, object> { { "erreur", message } };

        // The length limit is raised to int.MaxValue so large results are not refused by the
        // serializer's default cap.
        JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        try
        {
            if (!Manager.METHODES_PAGE.Contains(nom))
                return js.Serialize(Erreur("Méthode inconnue : " + nom));

            MethodInfo mi = typeof(Manager).GetMethod(nom);
            ParameterInfo[] pms = mi.GetParameters();
            args = args ?? new object[0];
            // A method with three parameters, one of them optional, accepts two or three arguments
            // and rejects anything else.
            if (args.Length > pms.Length || args.Length < pms.Count(p => !p.IsOptional))
                return js.Serialize(Erreur(string.Format("{0} : {1} argument(s) reçu(s)", nom, args.Length)));

            object[] vals = new object[pms.Length];
            for (int i = 0; i < pms.Length; i++)
            {
                if (i >= args.Length)
                {
                    vals[i] = pms[i].DefaultValue;
                    continue;
                }

                Type type = pms[i].ParameterType;
                object o = args[i];
                // Only a string, a null for a string parameter, or a bool passes through
                // unchanged; a null for a bool parameter falls through to the error below.
                if ((type == typeof(string) && (o == null || o is string)) || (type == typeof(bool) && o is bool))
                {
                    vals[i] = o;
                    continue;
                }

                // Arrays arrive as object[] and become string[] only when every element is a
                // string.
                if (type == typeof(string[]) && o is object[] tab && tab.All(x => x is string))
                {
                    vals[i] = tab.Cast<string>().ToArray();
                    continue;
                }

                return js.Serialize(Erreur(string.Format("{0} : argument {1} invalide", nom, i + 1)));
            }

            object r;
            try { r = mi.Invoke(m, vals); }
            catch (TargetInvocationException e) { return js.Serialize(Erreur(e.InnerException.Message)); }

            return js.Serialize(new Dictionary<string, object> { { "r", r } });
        }
        catch (Exception e)
        {
            return js.Serialize(Erreur(e.Message));
        }
    }
}
