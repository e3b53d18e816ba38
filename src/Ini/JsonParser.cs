namespace Ini {
	using System;
	using System.Globalization;
	using System.IO;
	using Newtonsoft.Json;

	public enum JsonType {
		None, Object, EndObject, Array, EndArray, String, Number, Boolean, Null
	}

	/// <summary>
	/// Reads a JSON text one token at a time: an object member (Name set), an array element (Name
	/// null), or the end of an object or array. The text itself is read by Json.NET's reader.
	/// </summary>
	public class JsonParser {
		private JsonTextReader _reader;
		private String _name;
		private JsonType _type;

		public JsonParser(String text) {
			_reader = new JsonTextReader(new StringReader(text));
			_reader.DateParseHandling = DateParseHandling.None;
		}

		public String Name {
			get {
				return _name;
			}
		}

		public JsonType Type {
			get {
				return _type;
			}
		}

		/// <summary>
		/// Moves to the next token; false at the end of the text.
		/// </summary>
		public Boolean Read() {
			_name = null;
			if (!_reader.Read()) {
				return false;
			}
			if (_reader.TokenType == JsonToken.PropertyName) {
				_name = (String)_reader.Value;
				_reader.Read();
			}
			switch (_reader.TokenType) {
				case JsonToken.StartObject:	_type = JsonType.Object;	break;
				case JsonToken.EndObject:	_type = JsonType.EndObject;	break;
				case JsonToken.StartArray:	_type = JsonType.Array;		break;
				case JsonToken.EndArray:	_type = JsonType.EndArray;	break;
				case JsonToken.Integer:
				case JsonToken.Float:		_type = JsonType.Number;	break;
				case JsonToken.Boolean:		_type = JsonType.Boolean;	break;
				case JsonToken.Null:		_type = JsonType.Null;		break;
				default:					_type = JsonType.String;	break;
			}
			return true;
		}

		/// <summary>
		/// The current plain value as text, without moving on; an object or array is skipped and
		/// gives null.
		/// </summary>
		public String ReadString() {
			if (_type == JsonType.Object || _type == JsonType.Array) {
				_reader.Skip();
				return null;
			}
			return Convert.ToString(_reader.Value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Moves to the end of the current object or array; does nothing on a plain value.
		/// </summary>
		public void Skip() {
			_reader.Skip();
		}
	}
}
