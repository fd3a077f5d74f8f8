/*
 * Describes one configurable parameter loaded from a JSON array and holds its current bytes for
 * display and writing. FromJson and ToJson use Converter.Settings, which registers the converters
 * for TypeEnum and TypeControl. ValueRaw decodes bValue big-endian according to Length, Value and
 * Inc scale by Div, and StrValue maps ValueRaw into List. Setting bValue or ValueRaw raises change
 * notifications for all three. ValueObj reads a JSON number or string into one of three nullable
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Globalization;

namespace EBike.Model
{
    public class ServiceJson : INotifyPropertyChanged
    {

        byte[] bvalue = new byte[0];
        byte[] bWvalue = new byte[0];
        bool canWrite = false;

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var changed = PropertyChanged;
            if (changed != null)
            {
                changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        [JsonProperty("Name")]
        public string Name { get; set; }


        [JsonProperty("DefValue")]
        public double DefValue { get; set; }

        [JsonProperty("MinValue")]
        public long MinValue { get; set; }

        [JsonProperty("MaxValue")]
        public long MaxValue { get; set; }

        [JsonProperty("Description")]
        public string Description { get; set; }

        [JsonProperty("TypeControl")]
        public TypeControl TypeControl { get; set; }

        [JsonProperty("Div")]
        public long Div { get; set; }

        [JsonProperty("Units")]
        public string Units { get; set; }

        [JsonProperty("Increment")]
        public long Increment { get; set; }

        [JsonProperty("UUID")]
        public string Uuid { get; set; }

        [JsonProperty("Type")]
        public TypeEnum Type { get; set; }

        [JsonProperty("Length")]
        public long Length { get; set; }

        [JsonProperty("List", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> List { get; set; }

        /// <summary>
        /// With Div 10, a raw 250 shows as 25.0. A Div of 0 gives Infinity or NaN instead of
        /// throwing.
        /// </summary>
        public double Value { get => (double)ValueRaw / Div; }


        //bValue = [00][10]
        public ushort ValueRaw
        {
            get
            {
                if (bValue.Length == 0) return 0;
                // Big-endian, so [0x01, 0x2C] gives 300. A Length other than 1 or 2 reads as 0,
                // and so does an empty array.
                if (Length == 2)
                {
                    return (ushort)((bValue[0] << 8) + bValue[1]);
                }
                else if (Length == 1)
                {
                    return bValue[0];
                }
                return 0;
            }
            set
            {
                // BitConverter returns bytes in host order. bvalue is reversed from that order for
                // reading, while bWvalue keeps it and bWValue reverses it again when read. On a
                // little-endian host, 300 becomes bvalue [0x01, 0x2C] and bWvalue [0x2C, 0x01]. A
                // Length other than 1 or 2 leaves both arrays unchanged but still raises the
                // notifications.
                if (Length == 2)
                {
                    bWvalue = BitConverter.GetBytes(value);
                    bvalue = BitConverter.GetBytes(value);

                    Array.Reverse(bvalue, 0, bvalue.Length);
                }
                else if (Length == 1)
                {
                    // Keeps only the first byte BitConverter yields, which is the low byte on a
                    // little-endian host, so 300 stores 44.
                    bWvalue = new byte[] { BitConverter.GetBytes(value)[0] };
                    bvalue = new byte[] { BitConverter.GetBytes(value)[0] };
                }
                OnPropertyChanged();
                OnPropertyChanged("Value");
                OnPropertyChanged("StrValue");
            }
        }
        public string StrValue
        {
            get
            {
                // ValueRaw indexes List directly: with List [Off, On], raw 1 shows On and raw 2
                // shows ---.
                if ((List != null) && (ValueRaw < List.Count)) return List[ValueRaw];
                return "---";
            }
        }

        public byte[] bValue
        {
            get
            {
                return bvalue;
            }
            set
            {
                // bWvalue gets the same array, not a copy, so both views share these bytes until
                // ValueRaw replaces them.
                bvalue = value;
                bWvalue = bvalue;
                OnPropertyChanged("ValueRaw");
                OnPropertyChanged("Value");
                OnPropertyChanged("StrValue");
            }
        }

        public byte[] bWValue
        {
            get
            {
                // Returns a reversed copy each time and leaves the stored array unchanged.
                return bWvalue.Reverse().ToArray();
            }
            set
            {
                bWvalue = value;
            }
        }

        public bool CanWrite { get => canWrite; set { canWrite = value; OnPropertyChanged(); } }
        public bool CanRead { get; set; }
        public bool CanNotify { get; set; }

        public double Inc { get => (double)Increment / Div; }

        public int Num { get; set; }

        public static ServiceJson[] FromJson(string json) => JsonConvert.DeserializeObject<ServiceJson[]>(json, Converter.Settings);
    }

    public struct ValueObj
    {
        public long? Integer;
        public double? Double;
        public string String;

        public long? IntegerVal { get => Integer; set => Integer = value; }
        public double? DoubleVal { get => Double; set => Double = value; }
        public string StringVal { get => String; set => String = value; }

        /// <summary>
        /// Consumes the current token: a float goes to Double, an integer to Integer and a string
        /// to String. Any other token, null included, throws.
        /// </summary>
        public ValueObj(JsonReader reader, JsonSerializer serializer)
        {
            Integer = null;
            Double = null;
            String = null;
            switch (reader.TokenType)
            {
                case JsonToken.Float:
                    Double = serializer.Deserialize<double>(reader);
                    break;
                case JsonToken.Integer:
                    Integer = serializer.Deserialize<long>(reader);
                    break;
                case JsonToken.String:
                    String = serializer.Deserialize<string>(reader);
                    break;
                default:
                    throw new Exception("Cannot convert Value");
            }
        }

        /// <summary>
        /// Writes the first non-null field, checking Integer, then String, then Double. If all
        /// three are null, it throws.
        /// </summary>
        public void WriteJson(JsonWriter writer, JsonSerializer serializer)
        {
            if (Integer != null)
            {
                serializer.Serialize(writer, Integer);
                return;
            }
            if (String != null)
            {
                serializer.Serialize(writer, String);
                return;
            }
            if (Double != null)
            {
                serializer.Serialize(writer, Double);
                return;
            }
            throw new Exception("Union must not be null");
        }
    }

    public static class Serialize
    {
        public static string ToJson(this ServiceJson[] self) => JsonConvert.SerializeObject(self, EBike.Model.Converter.Settings);
    }

    internal static class Converter
    {
        /// <summary>
        /// DateParseHandling.None keeps date-like strings as plain strings when reading untyped
        /// values. The ISO converter assumes UTC for dates without an offset.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new TypeEnumConverter(),
                new TypeControlConverter(),
                new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }

            }
        };
    }

}
