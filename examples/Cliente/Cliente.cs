// Does the desktop client's part where there is no COM: one KNmCaltu, called by name through
// reflection as COM's late binding would, one call a line of standard input:
//   Metodo|campo|campo…   an empty field is DBNull for object, ";" splits an array (a trailing ";"
//   closes a one-item array) and "," a row inside it; out parameters take no field.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using KNmCaltuBD;

namespace Cliente
{
    /// <summary>
    /// Reads commands until standard input ends, finds each public KNmCaltu method by the first
    /// field and turns the remaining fields into arguments with Convertir. It invokes the method on
    /// the single instance kept for the whole run, then prints the result and each by-ref parameter
    /// through Mostrar. Only a COMException raised inside the call is caught and printed, so the
    /// loop goes on. Any other failure, such as a method name that GetMethod does not find, leaves
    /// the loop and ends the program after the instance is disposed.
    /// </summary>
    public static class Programa
    {
        public static void Main()
        {
            using (KNmCaltu instancia = new KNmCaltu())
            {
                string linea;
                while ((linea = Console.ReadLine()) != null)
                {
                    if (linea.Trim() == "")
                        continue;
                    string[] campos = linea.Split('|');
                    MethodInfo metodo = typeof(KNmCaltu).GetMethod(campos[0]);
                    ParameterInfo[] parametros = metodo.GetParameters();
                    object[] argumentos = new object[parametros.Length];
                    int campo = 1;
                    // Out parameters stay null and use no field. A missing trailing field is
                    // converted from "", which gives DBNull for an object parameter and "" for a
                    // string parameter.
                    for (int i = 0; i < parametros.Length; i++)
                        if (!parametros[i].IsOut)
                            argumentos[i] = Convertir(campo < campos.Length ? campos[campo++] : "", parametros[i].ParameterType);
                    try
                    {
                        object resultado = metodo.Invoke(instancia, argumentos);
                        Console.Write(campos[0] + ":" + (metodo.ReturnType == typeof(void) ? "" : " " + Mostrar(resultado)));
                        // Invoke writes ref and out results back into argumentos, so they are read
                        // from there after the call.
                        for (int i = 0; i < parametros.Length; i++)
                            if (parametros[i].ParameterType.IsByRef)
                                Console.Write("  " + parametros[i].Name + "=" + Mostrar(argumentos[i]));
                        Console.WriteLine();
                    }
                    catch (TargetInvocationException ex) when (ex.InnerException is COMException)
                    {
                        Console.WriteLine(campos[0] + ": COMException " + ex.InnerException.Message);
                    }
                }
            }
        }

        private static object Convertir(string texto, Type tipo)
        {
            if (tipo.IsByRef)
                tipo = tipo.GetElementType();
            if (tipo == typeof(int))
                return int.Parse(texto, CultureInfo.InvariantCulture);
            if (tipo == typeof(string))
                return texto;
            // This check comes after the string check, so an empty string argument stays "" and
            // only object parameters get DBNull.
            if (texto == "")
                return DBNull.Value;
            if (!texto.Contains(";") && !texto.Contains(","))
                return texto;
            // A trailing ";" is cut off before splitting, so "a;" gives the one-item array {"a"}
            // and "1,2;3" gives {{"1", "2"}, "3"}. Every item stays a string.
            if (texto.EndsWith(";"))
                texto = texto.Substring(0, texto.Length - 1);
            return texto.Split(';').Select(item => item.Contains(",") ? item.Split(',').Select(valor => (object)valor).ToArray() : (object)item).ToArray();
        }

        /// <summary>
        /// Recurses into arrays, so the nested array above prints as {{"1", "2"}, "3"}.
        /// </summary>
        private static string Mostrar(object valor)
        {
            if (valor == null)
                return "null";
            if (valor is DBNull)
                return "DBNull";
            if (valor is string)
                return "\"" + valor + "\"";
            if (valor is Array)
                return "{" + string.Join(", ", ((Array)valor).Cast<object>().Select(Mostrar)) + "}";
            return Convert.ToString(valor, CultureInfo.InvariantCulture);
        }
    }
}
