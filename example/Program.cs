// Stands in for SQL Server, which is not on these machines: calls a function of
// UserDefinedFunctions by its name, hands it the arguments as SQL Server would, and prints
// the result on one line.
using System;
using System.Data.SqlTypes;
using System.Reflection;

public static class Program
{
    public static void Main(string[] args)
    {
        MethodInfo method = typeof(UserDefinedFunctions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
        ParameterInfo[] parameters = method.GetParameters();
        object[] values = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            values[i] = ToParameter(parameters[i].ParameterType, args[i + 1]);
        }
        object result = method.Invoke(null, values);

        if (result is SqlBytes) result = ((SqlBytes)result).Value;
        if (result is byte[]) Console.WriteLine("0x" + BitConverter.ToString((byte[])result).Replace("-", ""));
        else Console.WriteLine(result);
    }

    // NULL gives the type's Null, or null where the type has none; other text is parsed.
    private static object ToParameter(Type type, string arg)
    {
        if (arg == "NULL")
        {
            PropertyInfo nullProperty = type.GetProperty("Null", BindingFlags.Public | BindingFlags.Static);
            if (nullProperty != null) return nullProperty.GetValue(null);
            FieldInfo nullField = type.GetField("Null", BindingFlags.Public | BindingFlags.Static);
            return nullField == null ? null : nullField.GetValue(null);
        }
        if (type == typeof(string)) return arg;
        if (type == typeof(SqlString)) return new SqlString(arg);
        if (type == typeof(byte[])) return FromHex(arg);
        if (type == typeof(SqlBytes)) return new SqlBytes(FromHex(arg));
        return type.GetMethod("Parse", new[] { typeof(string) }).Invoke(null, new object[] { arg });
    }

    private static byte[] FromHex(string hex)
    {
        byte[] bytes = new byte[(hex.Length - 2) / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = Convert.ToByte(hex.Substring(2 + 2 * i, 2), 16);
        }
        return bytes;
    }
}
