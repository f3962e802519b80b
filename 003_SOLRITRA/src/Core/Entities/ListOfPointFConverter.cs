/*
 * Writes a list of PointF values as a JSON array of strings and reads that form back into a new
 * list. Each string holds X, Y and PressureFactor in invariant culture, joined by the separator
 * character that the constructor sets to a comma.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace SOLRITRA.Core.Entities
{
    public class ListOfPointFConverter : JsonConverter
    {
        private readonly char separator;
		
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var list = value as List<PointF>;

			writer.WriteStartArray();
			foreach (var point in list)
			{
				// For X 1.5, Y 2 and PressureFactor 0.75 this writes "1.5,2,0.75"; invariant
				// culture keeps the decimal point from clashing with the comma separator.
				writer.WriteValue(
                    point.X.ToString(CultureInfo.InvariantCulture) + separator + 
                    point.Y.ToString(CultureInfo.InvariantCulture) + separator + 
                    point.PressureFactor.ToString(CultureInfo.InvariantCulture)
				);
			}
			writer.WriteEndArray();
		}
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			var list = new List<PointF>();

			// Any other starting token yields an empty list without reading further.
			if (reader.TokenType != JsonToken.StartArray)
				return list;

			while (reader.Read())
			{
				// Non-string tokens are skipped; the loop ends at the array's end.
				if (reader.TokenType != JsonToken.String)
				{
					if (reader.TokenType == JsonToken.EndArray)
						break;
					continue;
				}

				var value = (string)reader.Value;
				if (string.IsNullOrEmpty(value))
					continue;

				// Parsing needs at least three parts; any beyond the third are ignored.
				var points = value.Split(separator);
				var point = new PointF();
				point.X = Convert.ToDouble(points[0], CultureInfo.InvariantCulture);
				point.Y = Convert.ToDouble(points[1], CultureInfo.InvariantCulture);
				point.PressureFactor = Convert.ToSingle(points[2], CultureInfo.InvariantCulture);
				list.Add(point);
			}
			return list;
		}
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(PointF);
		}
		public ListOfPointFConverter()
		{
			this.separator = ',';
		}
	}
}
