/*
 * A command reply: an ok or error status, a comment, and a list of tasks, each with a namespace
 * and an optional id.
 */
using System.Collections.Generic;

namespace Telmeria.WS.TelmeriaGenericType
{
	public enum CommandStatusEnum
	{
		ok,
		error
	}

	public interface ITaskStruct
	{
		string Namespace { get; }
		long? Id { get; }
	}

	public interface ICommandStatus
	{
		CommandStatusEnum Status { get; }
		string Comment { get; }
		List<ITaskStruct> Tasks { get; }
	}
}
