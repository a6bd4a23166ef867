/*
 * Uses reflection to print each public property of iGCell and iGrid whose name contains "Color",
 * "Fore" or "Sel", with the property's type name.
 */
using System;
using System.Reflection;
using TenTec.Windows.iGridLib;

public class Test {
    public static void Check() {
        foreach (PropertyInfo prop in typeof(iGCell).GetProperties()) {
            // Contains is a case-sensitive substring match, so a name like "Selected" matches but
            // a lowercase "sel" does not.
            if (prop.Name.Contains("Color") || prop.Name.Contains("Fore") || prop.Name.Contains("Sel")) {
                Console.WriteLine("iGCell: " + prop.Name + " : " + prop.PropertyType.Name);
            }
        }
        // The prefix tells the two types' output apart.
        foreach (PropertyInfo prop in typeof(iGrid).GetProperties()) {
            if (prop.Name.Contains("Color") || prop.Name.Contains("Fore") || prop.Name.Contains("Sel")) {
                Console.WriteLine("iGrid: " + prop.Name + " : " + prop.PropertyType.Name);
            }
        }
    }
}
