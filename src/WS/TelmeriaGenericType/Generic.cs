/*
 * Maps a command status answer: its status name becomes CommandStatusEnum, and each task in the
 * list is built as JSONTaskStruct through Converter.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telmeria.WS.TelmeriaGenericType
{
	internal class JSONTaskStruct : ITaskStruct
	{
		public JSONTaskStruct () {}
		
		[JsonProperty(PropertyName="namespace")]
		public string Namespace { get; internal set; }
		
		/// <summary>
		/// Nullable, so a task without an id keeps null rather than 0.
		/// </summary>
		[JsonProperty(PropertyName="id")]
		public long? Id { get; internal set; }
	}

	internal class JSONCommandStatus : ICommandStatus
	{
		public JSONCommandStatus () {}
		
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		[JsonProperty(PropertyName="status")]
		public CommandStatusEnum Status { get; internal set; }
		
		[JsonProperty(PropertyName="comment")]
		public string Comment { get; internal set; }
		
		[JsonProperty(PropertyName="tasks")]
		public List<ITaskStruct> Tasks { get; internal set; }
	}
}
