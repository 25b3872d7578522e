/*
 * Declares delegate signatures for debug logging: plain messages, messages tagged with an update
 * id, and exceptions with message and argument arrays.
 */
using System;

namespace Novell.Talsario.SystemUpdate
{
	public delegate void GeneralDebugMessageDelegate(string message);
	public delegate void DebugMessageDelegate(string message, string updateUid);
	public delegate void DumpDebugExceptionDelegate(Exception e, string message, object[] paramArray, string updateUid);
	public delegate void DumpGeneralDebugExceptionDelegate(Exception e, string message, params object[] array);
}
