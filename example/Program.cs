/*
 * Runs a console loop that reads one command per line, calls the named member of a fixed set of
 * classes by reflection and prints either the result or the error message. Main passes each
 * non-blank line to Call. Call splits the line into tokens and looks up the class name, first
 * among three shared instances and then among three static types. It then resolves a property,
 * field or method by name, and Convert and Format carry values between text and the member's
 * types. The instances live for the whole run, so a value set by one line is seen by the lines
 * after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SyteTro;

namespace ScriptHost
{
    /// <summary>
    /// 脚本宿主：代替网页脚本，逐行读取 "Class.Member arg ..." 并调用该公开成员
    /// </summary>
    class Program
    {
        /// <summary>
        /// Created once at start-up. Every command that names one of these keys runs against the
        /// same object, so a property or field set by one line stays in effect for later lines.
        /// </summary>
        private static readonly Dictionary<string, object> instances = new Dictionary<string, object>
        {
            { "GGZY_CrypyAPI", new GGZY_CrypyAPI() },
            { "CSJ_GGZYAPI", new CSJ_GGZYAPI() },
            { "CertificateCollectionX", new CertificateCollectionX() }
        };
        /// <summary>
        /// For these types the target stays null, so only their static members can be invoked
        /// successfully.
        /// </summary>
        private static readonly Dictionary<string, Type> statics = new Dictionary<string, Type>
        {
            { "Pkcs10Helper", typeof(Pkcs10Helper) },
            { "Pkcs1Helper", typeof(Pkcs1Helper) },
            { "DesCrypto", typeof(DesCrypto) }
        };

        static void Main()
        {
            string line;
            // ReadLine returns null at end of input, and that is the only way the loop ends. Each
            // command gets one WriteLine, though a formatted object can span several lines.
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                try
                {
                    Console.WriteLine(Call(line));
                }
                catch (Exception ex)
                {
                    // Reflection wraps an exception thrown inside the invoked member in
                    // TargetInvocationException, so the inner message is printed to show the
                    // member's own error. Errors are printed rather than rethrown, so one bad line
                    // does not stop the loop.
                    Console.WriteLine((ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex).Message);
                }
            }
        }

        private static string Call(string line)
        {
            // A token is either a double-quoted run, taken without its quotes and allowed to be
            // empty or contain spaces, or a run of non-space characters. For example,
            // GGZY_CrypyAPI.GGZY_ParseCert "" 7 gives three tokens: the member name, an empty
            // string and 7.
            List<string> args = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            string[] name = args[0].Split('.');
            args.RemoveAt(0);
            if (name.Length != 2) throw new ArgumentException("usage: Class.Member arg ...");
            object target = null;
            Type type;
            // Instances are checked first. On a miss TryGetValue resets target to null, which is
            // the target used for a static type.
            if (instances.TryGetValue(name[0], out target)) type = target.GetType();
            else if (!statics.TryGetValue(name[0], out type)) throw new ArgumentException("unknown class " + name[0]);
            // Properties and fields are tried before methods, so a property and a method with the
            // same name resolve to the property.
            MemberInfo member = type.GetMember(name[1]).FirstOrDefault(m => m is PropertyInfo || m is FieldInfo);
            if (member != null)
            {
                PropertyInfo property = member as PropertyInfo;
                FieldInfo field = member as FieldInfo;
                Type memberType = property != null ? property.PropertyType : field.FieldType;
                // Exactly one argument assigns the member and prints an empty line. Any other
                // count, including none, reads the current value and returns it formatted.
                if (args.Count == 1)
                {
                    if (property != null) property.SetValue(target, Convert(args[0], memberType));
                    else field.SetValue(target, Convert(args[0], memberType));
                    return "";
                }
                return Format(property != null ? property.GetValue(target) : field.GetValue(target));
            }
            // Takes the first public method in GetMethods order that has this name and a parameter
            // count that fits: at least its required parameters and at most all of them. Each
            // supplied argument must also convert to its parameter's type. For example, two
            // arguments match a method with one required and one optional parameter.
            MethodInfo method = type.GetMethods().FirstOrDefault(m => m.Name == name[1]
                && args.Count >= m.GetParameters().Count(p => !p.IsOptional) && args.Count <= m.GetParameters().Length
                && m.GetParameters().Take(args.Count).All(p => Convertible(args[p.Position], p.ParameterType)));
            if (method == null) throw new ArgumentException("no member " + args.Count + " arguments: " + name[1]);
            ParameterInfo[] parameters = method.GetParameters();
            // Parameters beyond the supplied arguments are optional, which the check above
            // guarantees, and take their declared default values.
            object[] values = parameters.Select(p => p.Position < args.Count ? Convert(args[p.Position], p.ParameterType) : p.DefaultValue).ToArray();
            // Invoke writes by-ref results back into values, which is where the loop below reads
            // them from.
            object returned = method.Invoke(target, values);
            string result = method.ReturnType == typeof(void) ? "" : Format(returned);
            // ref参数（如 GetInterfaceSafetyOptions 的选项）随结果输出
            foreach (ParameterInfo p in parameters.Where(p => p.ParameterType.IsByRef))
                result += " " + p.Name + "=" + Format(values[p.Position]);
            return result.Trim();
        }

        /// <summary>
        /// Tests a conversion by running it and discarding the result, so method matching follows
        /// exactly the rules Convert applies.
        /// </summary>
        private static bool Convertible(string text, Type type)
        {
            try
            {
                Convert(text, type);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static object Convert(string text, Type type)
        {
            // A by-ref parameter reports a type such as Int32&. Converting to its element type
            // lets a ref int argument be typed as plain text.
            if (type.IsByRef) type = type.GetElementType();
            if (type == typeof(string)) return text;
            // Byte arrays travel as Base64 in both directions, matching Format. Invalid Base64
            // throws, which makes Convertible return false.
            if (type == typeof(byte[])) return System.Convert.FromBase64String(text);
            if (type == typeof(Guid)) return new Guid(text);
            if (type.IsEnum) return Enum.Parse(type, text);
            // Everything else goes through IConvertible with the current culture. For example, 7
            // becomes an int for an int parameter, and text that does not parse throws.
            return System.Convert.ChangeType(text, type);
        }

        private static string Format(object value)
        {
            if (value == null) return "null";
            if (value is byte[]) return System.Convert.ToBase64String((byte[])value);
            if (value is string || value.GetType().IsValueType) return value.ToString();
            // Other objects, such as a CertificateX, print one Name: value line per public
            // property, and each value is formatted by these same rules.
            return string.Join(Environment.NewLine, value.GetType().GetProperties()
                .Select(p => p.Name + ": " + Format(p.GetValue(value))));
        }
    }
}
