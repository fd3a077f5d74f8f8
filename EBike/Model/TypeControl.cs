/*
 * Parameter control and access kinds, plus Newtonsoft converters that serialize them by member
 * name.
 */
using Newtonsoft.Json.Converters;

namespace EBike.Model
{
    public enum TypeControl { NumBox, TextNumBox, TextBox, ComboBox, NumIntBox }

    public enum TypeEnum { Read, ReadWrite }

    public class TypeControlConverter : StringEnumConverter { }

    public class TypeEnumConverter : StringEnumConverter { }
}
