/*
 * Defines three network commands: ComSocketHttpPost, ComSocketHttpError and ComSocketHttpAnswer.
 * Each is a struct implementing IGCommand, and they share the same plumbing, differing only in ID,
 * name and fields. A command serializes its fields in declaration order, either to a binary buffer
 * through GBufferWriter or to separator-delimited UTF-8 text for the WebSocket protocol. Decode
 * reads back whichever format IsWebSocketProtocolData detects, in the same order. The static
 * AddEvent methods first register a prototype instance with GCommands and then hand it the
 * handler. Execute decodes incoming bytes, sets the connection and runs the handler chain, logging
 * any exception through GError.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace GServer
{
	/// <summary>
	/// Command carrying six fields. GetFieldNameList, GetFieldValueList, FillCommand(string[]),
	/// Build, both branches of Build(GProtocolType) and Decode all use the same order: Body, Data,
	/// ParamDictionary, HeaderDictionary, SessionID, PCID. Adding, removing or reordering a field
	/// means changing all of them together, or the formats stop matching.
	/// </summary>
	public struct ComSocketHttpPost : IGCommand
	{//ID: 45E12CC3B2C35787

		/// <summary>
		/// Connection the command arrived on. Decode leaves it null, and Execute fills it in after
		/// decoding, so handlers receive it together with the command.
		/// </summary>
		IGConnection cl;
		/// <summary>
		/// Handler chain for this instance. While it is null, Execute neither decodes nor calls
		/// anything. Because this is a struct field, a += or -= changes only the copy the call is
		/// made on; through an IGCommand reference, that is the boxed value the reference holds.
		/// </summary>
		_ComSocketHttpPostEvent onCommand;//Обработчик команды
		public static string Commandname { get { return "ComSocketHttpPost"; } }//Имя команды
		/// <summary>
		/// Parsed from the string on every access rather than cached. Build writes this ID first,
		/// and GCommands.ComList is checked against it in addCommand.
		/// </summary>
		public static UIN Commandid { get { return UIN.LoadFromString("45E12CC3B2C35787"); } }//ID команды
		public UIN CommandID { get { return Commandid; } }//ID команды
		/// <summary>
		/// Written right after CommandID in both wire formats and restored by Decode. Neither
		/// FillCommand overload sets it, so it stays at its default there.
		/// </summary>
		public UIN CommandToID { get; set; }//ID команды
		public string CommandName { get { return Commandname; } }//Имя команды
		public IGConnection Client { get { return cl; } set { cl = value; } }
		
		/*Поля команды*/
		public string Body;
		public string Data;
		public byte[] ParamDictionary;
		public byte[] HeaderDictionary;
		public string SessionID;
		public string PCID;
		
		public override string ToString() { return Commandname; }//Вернуть имя команды
		/// <summary>
		/// Values come out in the same order as GetFieldNameList, so the two arrays line up index
		/// by index. trueValue and falseValue are only passed through to GConvert.ObjectToString.
		/// </summary>
		public string[] GetFieldValueList(string trueValue, string falseValue) { return new string[]{ GConvert.ObjectToString(Body, trueValue, falseValue),GConvert.ObjectToString(Data, trueValue, falseValue),GConvert.ObjectToString(ParamDictionary, trueValue, falseValue),GConvert.ObjectToString(HeaderDictionary, trueValue, falseValue),GConvert.ObjectToString(SessionID, trueValue, falseValue),GConvert.ObjectToString(PCID, trueValue, falseValue)}; }//Вернуть список значений для ToString
		public string[] GetFieldNameList() { return new string[]{ "Body","Data","ParamDictionary","HeaderDictionary","SessionID","PCID" }; }//Вернуть список имен полей
		/// <summary>
		/// Reads fields by position, in GetFieldNameList order. With fewer than six entries, e.g.
		/// {"x","y"}, nothing is parsed and a command with all fields null is returned. Entries
		/// past the sixth are ignored, and CommandToID and the connection are not set.
		/// </summary>
		public IGCommand FillCommand(string[] fieldList) { if(fieldList.Length >= 6) return new ComSocketHttpPost() { Body = GConvert.StringToObject<string>(fieldList[0]),Data = GConvert.StringToObject<string>(fieldList[1]),ParamDictionary = GConvert.StringToObject<byte[]>(fieldList[2]),HeaderDictionary = GConvert.StringToObject<byte[]>(fieldList[3]),SessionID = GConvert.StringToObject<string>(fieldList[4]),PCID = GConvert.StringToObject<string>(fieldList[5]) }; return new ComSocketHttpPost(); }//Заполнить
		/// <summary>
		/// Looks keys up in lowercase ("body", "paramdictionary", ...), the same keys BuildToString
		/// writes. With a case-sensitive dictionary, a key spelled "Body" is not found. A missing
		/// key leaves its field null, and an empty dictionary yields an empty command.
		/// </summary>
		public IGCommand FillCommand(Dictionary<string, string> dic) { var t=new ComSocketHttpPost();if(dic.Count>0){ if(dic.ContainsKey("Body".ToLower())) t.Body=GConvert.StringToObject<string>(dic["Body".ToLower()]); if(dic.ContainsKey("Data".ToLower())) t.Data=GConvert.StringToObject<string>(dic["Data".ToLower()]); if(dic.ContainsKey("ParamDictionary".ToLower())) t.ParamDictionary=GConvert.StringToObject<byte[]>(dic["ParamDictionary".ToLower()]); if(dic.ContainsKey("HeaderDictionary".ToLower())) t.HeaderDictionary=GConvert.StringToObject<byte[]>(dic["HeaderDictionary".ToLower()]); if(dic.ContainsKey("SessionID".ToLower())) t.SessionID=GConvert.StringToObject<string>(dic["SessionID".ToLower()]); if(dic.ContainsKey("PCID".ToLower())) t.PCID=GConvert.StringToObject<string>(dic["PCID".ToLower()]);  } return t; }//Заполнить
		
		/// <summary>
		/// Entry point for raw incoming bytes: it decodes a fresh copy, attaches the connection and
		/// invokes the handler chain. An exception from Decode or from a handler is caught and only
		/// its message is logged, so it does not reach the caller. Once one handler throws, the
		/// handlers after it in the multicast chain do not run.
		/// </summary>
		public void Execute(IGConnection client, byte[] data)
		{
			try{ if(onCommand != null) { ComSocketHttpPost t=Decode(data); t.cl=client; onCommand(t); } }
			catch(Exception e) { GError.AddError("ComSocketHttpPost.Execute " + e.Message); }
		}//Выполнить команду
		/// <summary>
		/// Passes an already built command straight to the handlers without decoding. An object of
		/// any other command type is ignored without error.
		/// </summary>
		public void Execute(IGCommand com)
		{
			try{ if(onCommand != null && com is ComSocketHttpPost) { onCommand((ComSocketHttpPost)com); } }
			catch(Exception e) { GError.AddError("ComSocketHttpPost.Execute(IGCommand) " + e.Message); }
		}
		
		/// <summary>
		/// Only detaches the handlers held in this instance; nothing in GCommands is changed here.
		/// </summary>
		public void ClearEvents() { onCommand = null; }//Очистить обработчики события
		/// <summary>
		/// Registers a prototype instance and its name with GCommands the first time a handler is
		/// added through the static AddEvent overloads. The ContainsKey check keeps repeated calls
		/// from registering the same ID twice.
		/// </summary>
		static void addCommand() 
		{
			if(!GCommands.ComList.ContainsKey(Commandid)) 
			{
				GCommands.AddCommand(Commandid, new ComSocketHttpPost());
				GCommands.AddCommandName(Commandid, "ComSocketHttpPost");
			}
		}
		
		/*Статические функции для менеджера команд*/
		public static void AddEvent(_ComSocketHttpPostEvent comEvent, UIN objID) 
		{	addCommand();
			// Runs after addCommand, so the command is already registered when the handler is
			// bound to objID.
			GCommands.Add<ComSocketHttpPost, _ComSocketHttpPostEvent>(Commandid, comEvent, objID);	
			
		}
		/// <summary>
		/// Same sequence without an object ID: register if needed, then add the handler.
		/// </summary>
		public static void AddEvent(_ComSocketHttpPostEvent comEvent) { addCommand(); GCommands.Add<_ComSocketHttpPostEvent>(Commandid, comEvent); }
		/// <summary>
		/// The remove overloads do not call addCommand, so removing a handler never registers the
		/// command.
		/// </summary>
		public static void RemoveEvent(_ComSocketHttpPostEvent comEvent, UIN objID) { GCommands.Remove<_ComSocketHttpPostEvent>(Commandid, comEvent, objID); }
		public static void RemoveEvent(_ComSocketHttpPostEvent comEvent) { GCommands.Remove<_ComSocketHttpPostEvent>(Commandid, comEvent); }
		
		/*Функции для менеджера команд*/
		public void AddEvent<T>(T e) { if(e is _ComSocketHttpPostEvent ) onCommand+=(_ComSocketHttpPostEvent)(object)e; }//Добавить событие к команде
		/// <summary>
		/// The cast goes through object because a generic T cannot be converted straight to the
		/// delegate type. A value of any other type is ignored, and removing a delegate that was
		/// never added leaves the chain unchanged.
		/// </summary>
		public void RemoveEvent<T>(T e) { if(e is _ComSocketHttpPostEvent ) onCommand-=(_ComSocketHttpPostEvent)(object)e; }//Удалить событие из команды
		/// <summary>
		/// Forwards to GCommands.RemoveByModule; this instance's onCommand is not changed directly.
		/// </summary>
		public void RemoveModuleEvents(UIN dmid) { GCommands.RemoveByModule(dmid); }//Удалить события модуля
		/// <summary>
		/// Besides attaching the handler, records it with this command's ID under the module ID in
		/// GCommands.OnCommandList. The list for a module is created on first use, and both the
		/// list update and the += run under GCommands.ComLocker. A value that is not a
		/// _ComSocketHttpPostEvent is neither recorded nor attached.
		/// </summary>
		public void AddEvent<T>(UIN dmid, T e)//Добавить событие к команде модуля
		{
			if(e is _ComSocketHttpPostEvent ) lock(GCommands.ComLocker)
			{ if(!GCommands.OnCommandList.ContainsKey(dmid)) GCommands.OnCommandList[dmid]=new List<GModuleCommandItem>();
				GCommands.OnCommandList[dmid].Add(new GModuleCommandItem() { CommandID = CommandID, CommandEvent = e });
				onCommand += (_ComSocketHttpPostEvent)(object)e;
			}
		}
		public void RemoveEvent<T>(UIN dmid, T e) { }
		
		#region build
		/// <summary>
		/// Binary layout: CommandID in plain form, then CommandToID and every field in optimized
		/// form, in declaration order. Decode skips the first ID with ReadUIN and reads the rest
		/// with matching ReadOptimized calls, so writer and reader must change together.
		/// </summary>
		public byte[] Build()//Построить команду
		{ 
			using(GBufferWriter stream = new GBufferWriter()) 
			{ 
				stream.Write(CommandID);
				stream.WriteOptimized(CommandToID);
				stream.WriteOptimized(Body);
				stream.WriteOptimized(Data);
				stream.WriteOptimized(ParamDictionary);
				stream.WriteOptimized(HeaderDictionary);
				stream.WriteOptimized(SessionID);
				stream.WriteOptimized(PCID);
				return stream.ToArray(); 
			} 
		}
		/// <summary>
		/// Default gives the binary form. WebSocket gives UTF-8 text made of COM_CHAR_FIRST, the
		/// command ID and CommandToID, then each field passed through BuildValue, with
		/// COM_CHAR_VALUE after every value including the last. Any other protocol type returns
		/// null.
		/// </summary>
		public byte[] Build(GProtocolType pType) 
		{ 
			if(pType == GProtocolType.Default)
			   return Build();
			else if(pType == GProtocolType.WebSocket)
			   return Encoding.UTF8.GetBytes(GWebSocketProtocol.COM_CHAR_FIRST+CommandID+GWebSocketProtocol.COM_CHAR_VALUE+CommandToID+GWebSocketProtocol.COM_CHAR_VALUE+GWebSocketProtocol.BuildValue(Body)+GWebSocketProtocol.COM_CHAR_VALUE+GWebSocketProtocol.BuildValue(Data)+GWebSocketProtocol.COM_CHAR_VALUE+GWebSocketProtocol.BuildValue(ParamDictionary)+GWebSocketProtocol.COM_CHAR_VALUE+GWebSocketProtocol.BuildValue(HeaderDictionary)+GWebSocketProtocol.COM_CHAR_VALUE+GWebSocketProtocol.BuildValue(SessionID)+GWebSocketProtocol.COM_CHAR_VALUE+GWebSocketProtocol.BuildValue(PCID)+GWebSocketProtocol.COM_CHAR_VALUE);
			else return null;
		}
		public string BuildToString() 
		{
			// Backslashes and double quotes inside values are escaped with a backslash so they do not
			// end the JSON string early; other characters are written as they are, and the byte[]
			// fields as hex.
			string text="{";
			// Backslashes are doubled before quotes are escaped. In the reverse order, a"b would
			// become a\"b and then a\\"b, where the quote ends the string. A null Body is written
			// as an empty string.
			text+="\"body\":\""+(Body ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")+"\"";
			text+=",\"data\":\""+(Data ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")+"\"";
			text+=",\"paramdictionary\":\""+GConvert.ToString(ParamDictionary, "byte[]")+"\"";
			text+=",\"headerdictionary\":\""+GConvert.ToString(HeaderDictionary, "byte[]")+"\"";
			text+=",\"sessionid\":\""+(SessionID ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")+"\"";
			text+=",\"pcid\":\""+(PCID ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")+"\"";
			text+="}";
			return text;
		}
		/// <summary>
		/// Chooses the format from the bytes themselves, so the same Execute path accepts both
		/// WebSocket text and binary buffers.
		/// </summary>
		public static ComSocketHttpPost Decode(byte[] data)//Декодировать команду из буфера
		{ 
			if(GWebSocketProtocol.IsWebSocketProtocolData(data)) 
			{
				var text = Encoding.UTF8.GetString(data);
				ComSocketHttpPost comData = new ComSocketHttpPost();
				// The first value is the command ID, which is already known and is discarded.
				GWebSocketProtocol.GetNextValue(ref text);
				// Converted from its text form with UIN's explicit conversion. The remaining
				// values are taken in the order Build(GProtocolType) wrote them.
				comData.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref text);
				comData.Body = GWebSocketProtocol.GetNextValue(ref text);
				comData.Data = GWebSocketProtocol.GetNextValue(ref text);
				// Byte-array fields are recovered as the UTF-8 bytes of the text value that
				// GetNextValue returns.
				comData.ParamDictionary = Encoding.UTF8.GetBytes(GWebSocketProtocol.GetNextValue(ref text));
				comData.HeaderDictionary = Encoding.UTF8.GetBytes(GWebSocketProtocol.GetNextValue(ref text));
				comData.SessionID = GWebSocketProtocol.GetNextValue(ref text);
				comData.PCID = GWebSocketProtocol.GetNextValue(ref text);
				return comData;
			} else
			using (GBufferReader stream = new GBufferReader(data))
			{stream.ReadUIN(); 
				// Object initializer assignments run in the written order, so the reads happen in
				// the same sequence Build used to write them.
				return new ComSocketHttpPost
				{
					cl = null,
					CommandToID = stream.ReadOptimizedUIN(),
					Body = stream.ReadOptimizedString(),
					Data = stream.ReadOptimizedString(),
					ParamDictionary = stream.ReadOptimizedBytes(),
					HeaderDictionary = stream.ReadOptimizedBytes(),
					SessionID = stream.ReadOptimizedString(),
					PCID = stream.ReadOptimizedString()
				};
			}
		}
		#endregion
	}//ID команды 45E12CC3B2C35787
	/// <summary>
	/// Single-field command with the same registration, dispatch and serialization scheme as
	/// ComSocketHttpPost. Body is its only payload besides CommandToID.
	/// </summary>
	public struct ComSocketHttpError : IGCommand
	{//ID: 48E2D5318597CC3F

		IGConnection cl;
		_ComSocketHttpErrorEvent onCommand;//Обработчик команды
		public static string Commandname { get { return "ComSocketHttpError"; } }//Имя команды
		public static UIN Commandid { get { return UIN.LoadFromString("48E2D5318597CC3F"); } }//ID команды
		public UIN CommandID { get { return Commandid; } }//ID команды
		public UIN CommandToID { get; set; }//ID команды
		public string CommandName { get { return Commandname; } }//Имя команды
		public IGConnection Client { get { return cl; } set { cl = value; } }
		
		/*Поля команды*/
		public string Body;
		
		public override string ToString() { return Commandname; }//Вернуть имя команды
		/// <summary>
		/// One-element array, index-aligned with GetFieldNameList.
		/// </summary>
		public string[] GetFieldValueList(string trueValue, string falseValue) { return new string[]{ GConvert.ObjectToString(Body, trueValue, falseValue)}; }//Вернуть список значений для ToString
		public string[] GetFieldNameList() { return new string[]{ "Body" }; }//Вернуть список имен полей
		/// <summary>
		/// Needs at least one entry; an empty array gives a command whose Body is null, and extra
		/// entries are ignored.
		/// </summary>
		public IGCommand FillCommand(string[] fieldList) { if(fieldList.Length >= 1) return new ComSocketHttpError() { Body = GConvert.StringToObject<string>(fieldList[0]) }; return new ComSocketHttpError(); }//Заполнить
		/// <summary>
		/// Only the lowercase key "body" is read; every other key is ignored.
		/// </summary>
		public IGCommand FillCommand(Dictionary<string, string> dic) { var t=new ComSocketHttpError();if(dic.Count>0){ if(dic.ContainsKey("Body".ToLower())) t.Body=GConvert.StringToObject<string>(dic["Body".ToLower()]);  } return t; }//Заполнить
		
		public void Execute(IGConnection client, byte[] data)
		{
			// With no handler attached, the bytes are not decoded at all. Otherwise the decoded
			// copy gets the connection before the handlers see it.
			try{ if(onCommand != null) { ComSocketHttpError t=Decode(data); t.cl=client; onCommand(t); } }
			catch(Exception e) { GError.AddError("ComSocketHttpError.Execute " + e.Message); }
		}//Выполнить команду
		public void Execute(IGCommand com)
		{
			// A command of another type is skipped without error, and handler exceptions are only
			// logged.
			try{ if(onCommand != null && com is ComSocketHttpError) { onCommand((ComSocketHttpError)com); } }
			catch(Exception e) { GError.AddError("ComSocketHttpError.Execute(IGCommand) " + e.Message); }
		}
		
		public void ClearEvents() { onCommand = null; }//Очистить обработчики события
		static void addCommand() 
		{
			// One prototype per ID: the check prevents a second AddCommand and AddCommandName for
			// this ID.
			if(!GCommands.ComList.ContainsKey(Commandid)) 
			{
				GCommands.AddCommand(Commandid, new ComSocketHttpError());
				GCommands.AddCommandName(Commandid, "ComSocketHttpError");
			}
		}
		
		/*Статические функции для менеджера команд*/
		public static void AddEvent(_ComSocketHttpErrorEvent comEvent, UIN objID) 
		{	addCommand();
			// Registration comes first so GCommands knows the command before the handler is bound
			// to objID.
			GCommands.Add<ComSocketHttpError, _ComSocketHttpErrorEvent>(Commandid, comEvent, objID);	
			
		}
		/// <summary>
		/// Registers if needed, then adds the handler without an object ID; the remove overloads
		/// below never register.
		/// </summary>
		public static void AddEvent(_ComSocketHttpErrorEvent comEvent) { addCommand(); GCommands.Add<_ComSocketHttpErrorEvent>(Commandid, comEvent); }
		public static void RemoveEvent(_ComSocketHttpErrorEvent comEvent, UIN objID) { GCommands.Remove<_ComSocketHttpErrorEvent>(Commandid, comEvent, objID); }
		public static void RemoveEvent(_ComSocketHttpErrorEvent comEvent) { GCommands.Remove<_ComSocketHttpErrorEvent>(Commandid, comEvent); }
		
		/*Функции для менеджера команд*/
		public void AddEvent<T>(T e) { if(e is _ComSocketHttpErrorEvent ) onCommand+=(_ComSocketHttpErrorEvent)(object)e; }//Добавить событие к команде
		/// <summary>
		/// A value of another type is ignored; removing a handler that was never added changes
		/// nothing.
		/// </summary>
		public void RemoveEvent<T>(T e) { if(e is _ComSocketHttpErrorEvent ) onCommand-=(_ComSocketHttpErrorEvent)(object)e; }//Удалить событие из команды
		public void RemoveModuleEvents(UIN dmid) { GCommands.RemoveByModule(dmid); }//Удалить события модуля
		public void AddEvent<T>(UIN dmid, T e)//Добавить событие к команде модуля
		{
			// List creation, recording and attaching all happen under GCommands.ComLocker, so
			// another thread holding that lock cannot see the module list half updated.
			if(e is _ComSocketHttpErrorEvent ) lock(GCommands.ComLocker)
			{ if(!GCommands.OnCommandList.ContainsKey(dmid)) GCommands.OnCommandList[dmid]=new List<GModuleCommandItem>();
				GCommands.OnCommandList[dmid].Add(new GModuleCommandItem() { CommandID = CommandID, CommandEvent = e });
				onCommand += (_ComSocketHttpErrorEvent)(object)e;
			}
		}
		public void RemoveEvent<T>(UIN dmid, T e) { }
		
		#region build
		/// <summary>
		/// Layout: plain CommandID, then optimized CommandToID and optimized Body; Decode reads
		/// them back in this order.
		/// </summary>
		public byte[] Build()//Построить команду
		{ 
			using(GBufferWriter stream = new GBufferWriter()) 
			{ 
				stream.Write(CommandID);
				stream.WriteOptimized(CommandToID);
				stream.WriteOptimized(Body);
				return stream.ToArray(); 
			} 
		}
		/// <summary>
		/// The WebSocket text holds three values (ID, CommandToID and Body), each followed by
		/// COM_CHAR_VALUE. A protocol type other than Default or WebSocket returns null.
		/// </summary>
		public byte[] Build(GProtocolType pType) 
		{ 
			if(pType == GProtocolType.Default)
			   return Build();
			else if(pType == GProtocolType.WebSocket)
			   return Encoding.UTF8.GetBytes(GWebSocketProtocol.COM_CHAR_FIRST+CommandID+GWebSocketProtocol.COM_CHAR_VALUE+CommandToID+GWebSocketProtocol.COM_CHAR_VALUE+GWebSocketProtocol.BuildValue(Body)+GWebSocketProtocol.COM_CHAR_VALUE);
			else return null;
		}
		public string BuildToString() 
		{
			string text="{";
			// Same escaping order as the Post command. For a Body of C:\temp the output is
			// {"body":"C:\\temp"}, and a null Body gives {"body":""}.
			text+="\"body\":\""+(Body ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")+"\"";
			text+="}";
			return text;
		}
		public static ComSocketHttpError Decode(byte[] data)//Декодировать команду из буфера
		{ 
			// The format is detected from the data, so text and binary buffers share one decoder.
			if(GWebSocketProtocol.IsWebSocketProtocolData(data)) 
			{
				var text = Encoding.UTF8.GetString(data);
				ComSocketHttpError comData = new ComSocketHttpError();
				// Skips the command ID, then reads CommandToID and Body in the order they were
				// written.
				GWebSocketProtocol.GetNextValue(ref text);
				comData.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref text);
				comData.Body = GWebSocketProtocol.GetNextValue(ref text);
				return comData;
			} else
			using (GBufferReader stream = new GBufferReader(data))
			{stream.ReadUIN(); 
				// The initializer reads CommandToID before Body, matching the order Build wrote
				// them.
				return new ComSocketHttpError
				{
					cl = null,
					CommandToID = stream.ReadOptimizedUIN(),
					Body = stream.ReadOptimizedString()
				};
			}
		}
		#endregion
	}//ID команды 48E2D5318597CC3F
	/// <summary>
	/// Three-field command whose order is HeaderDictionary, Body, BodyDictionary. The field lists,
	/// FillCommand, both Build forms and Decode all depend on that order.
	/// </summary>
	public struct ComSocketHttpAnswer : IGCommand
	{//ID: 496E50A206D7ACF2

		IGConnection cl;
		_ComSocketHttpAnswerEvent onCommand;//Обработчик команды
		public static string Commandname { get { return "ComSocketHttpAnswer"; } }//Имя команды
		public static UIN Commandid { get { return UIN.LoadFromString("496E50A206D7ACF2"); } }//ID команды
		public UIN CommandID { get { return Commandid; } }//ID команды
		public UIN CommandToID { get; set; }//ID команды
		public string CommandName { get { return Commandname; } }//Имя команды
		public IGConnection Client { get { return cl; } set { cl = value; } }
		
		/*Поля команды*/
		public byte[] HeaderDictionary;
		public string Body;
		public byte[] BodyDictionary;
		
		public override string ToString() { return Commandname; }//Вернуть имя команды
		/// <summary>
		/// Values follow the same order as the names from GetFieldNameList.
		/// </summary>
		public string[] GetFieldValueList(string trueValue, string falseValue) { return new string[]{ GConvert.ObjectToString(HeaderDictionary, trueValue, falseValue),GConvert.ObjectToString(Body, trueValue, falseValue),GConvert.ObjectToString(BodyDictionary, trueValue, falseValue)}; }//Вернуть список значений для ToString
		public string[] GetFieldNameList() { return new string[]{ "HeaderDictionary","Body","BodyDictionary" }; }//Вернуть список имен полей
		/// <summary>
		/// With fewer than three entries nothing is parsed. Otherwise the two dictionary fields go
		/// through GConvert.StringToObject&lt;byte[]&gt; and Body is parsed as a string.
		/// </summary>
		public IGCommand FillCommand(string[] fieldList) { if(fieldList.Length >= 3) return new ComSocketHttpAnswer() { HeaderDictionary = GConvert.StringToObject<byte[]>(fieldList[0]),Body = GConvert.StringToObject<string>(fieldList[1]),BodyDictionary = GConvert.StringToObject<byte[]>(fieldList[2]) }; return new ComSocketHttpAnswer(); }//Заполнить
		/// <summary>
		/// Reads the lowercase keys "headerdictionary", "body" and "bodydictionary". Any that are
		/// absent leave their fields null.
		/// </summary>
		public IGCommand FillCommand(Dictionary<string, string> dic) { var t=new ComSocketHttpAnswer();if(dic.Count>0){ if(dic.ContainsKey("HeaderDictionary".ToLower())) t.HeaderDictionary=GConvert.StringToObject<byte[]>(dic["HeaderDictionary".ToLower()]); if(dic.ContainsKey("Body".ToLower())) t.Body=GConvert.StringToObject<string>(dic["Body".ToLower()]); if(dic.ContainsKey("BodyDictionary".ToLower())) t.BodyDictionary=GConvert.StringToObject<byte[]>(dic["BodyDictionary".ToLower()]);  } return t; }//Заполнить
		
		public void Execute(IGConnection client, byte[] data)
		{
			// Decoding happens only when a handler exists. The connection is copied onto the
			// decoded struct, because Decode leaves cl unset.
			try{ if(onCommand != null) { ComSocketHttpAnswer t=Decode(data); t.cl=client; onCommand(t); } }
			catch(Exception e) { GError.AddError("ComSocketHttpAnswer.Execute " + e.Message); }
		}//Выполнить команду
		public void Execute(IGCommand com)
		{
			// An already built command is handed to the handlers as is; other command types are
			// ignored.
			try{ if(onCommand != null && com is ComSocketHttpAnswer) { onCommand((ComSocketHttpAnswer)com); } }
			catch(Exception e) { GError.AddError("ComSocketHttpAnswer.Execute(IGCommand) " + e.Message); }
		}
		
		public void ClearEvents() { onCommand = null; }//Очистить обработчики события
		static void addCommand() 
		{
			if(!GCommands.ComList.ContainsKey(Commandid)) 
			{
				// Stores a prototype and its name once per ID; later AddEvent calls skip this
				// block.
				GCommands.AddCommand(Commandid, new ComSocketHttpAnswer());
				GCommands.AddCommandName(Commandid, "ComSocketHttpAnswer");
			}
		}
		
		/*Статические функции для менеджера команд*/
		public static void AddEvent(_ComSocketHttpAnswerEvent comEvent, UIN objID) 
		{	addCommand();
			// Registers first, then binds the handler to objID through GCommands.
			GCommands.Add<ComSocketHttpAnswer, _ComSocketHttpAnswerEvent>(Commandid, comEvent, objID);	
			
		}
		/// <summary>
		/// Same as above without an object ID; removal through the overloads below never registers
		/// the command.
		/// </summary>
		public static void AddEvent(_ComSocketHttpAnswerEvent comEvent) { addCommand(); GCommands.Add<_ComSocketHttpAnswerEvent>(Commandid, comEvent); }
		public static void RemoveEvent(_ComSocketHttpAnswerEvent comEvent, UIN objID) { GCommands.Remove<_ComSocketHttpAnswerEvent>(Commandid, comEvent, objID); }
		public static void RemoveEvent(_ComSocketHttpAnswerEvent comEvent) { GCommands.Remove<_ComSocketHttpAnswerEvent>(Commandid, comEvent); }
		
		/*Функции для менеджера команд*/
		public void AddEvent<T>(T e) { if(e is _ComSocketHttpAnswerEvent ) onCommand+=(_ComSocketHttpAnswerEvent)(object)e; }//Добавить событие к команде
		public void RemoveEvent<T>(T e) { if(e is _ComSocketHttpAnswerEvent ) onCommand-=(_ComSocketHttpAnswerEvent)(object)e; }//Удалить событие из команды
		public void RemoveModuleEvents(UIN dmid) { GCommands.RemoveByModule(dmid); }//Удалить события модуля
		public void AddEvent<T>(UIN dmid, T e)//Добавить событие к команде модуля
		{
			// Records the handler under the module ID and attaches it, both under
			// GCommands.ComLocker. A value that is not a _ComSocketHttpAnswerEvent is neither
			// recorded nor attached.
			if(e is _ComSocketHttpAnswerEvent ) lock(GCommands.ComLocker)
			{ if(!GCommands.OnCommandList.ContainsKey(dmid)) GCommands.OnCommandList[dmid]=new List<GModuleCommandItem>();
				GCommands.OnCommandList[dmid].Add(new GModuleCommandItem() { CommandID = CommandID, CommandEvent = e });
				onCommand += (_ComSocketHttpAnswerEvent)(object)e;
			}
		}
		public void RemoveEvent<T>(UIN dmid, T e) { }
		
		#region build
		/// <summary>
		/// Layout: plain CommandID, then CommandToID, HeaderDictionary, Body and BodyDictionary in
		/// optimized form. This is the order Decode reads.
		/// </summary>
		public byte[] Build()//Построить команду
		{ 
			using(GBufferWriter stream = new GBufferWriter()) 
			{ 
				stream.Write(CommandID);
				stream.WriteOptimized(CommandToID);
				stream.WriteOptimized(HeaderDictionary);
				stream.WriteOptimized(Body);
				stream.WriteOptimized(BodyDictionary);
				return stream.ToArray(); 
			} 
		}
		/// <summary>
		/// WebSocket output lists ID, CommandToID and the three fields, each value followed by
		/// COM_CHAR_VALUE. Unknown protocol types give null.
		/// </summary>
		public byte[] Build(GProtocolType pType) 
		{ 
			if(pType == GProtocolType.Default)
			   return Build();
			else if(pType == GProtocolType.WebSocket)
			   return Encoding.UTF8.GetBytes(GWebSocketProtocol.COM_CHAR_FIRST+CommandID+GWebSocketProtocol.COM_CHAR_VALUE+CommandToID+GWebSocketProtocol.COM_CHAR_VALUE+GWebSocketProtocol.BuildValue(HeaderDictionary)+GWebSocketProtocol.COM_CHAR_VALUE+GWebSocketProtocol.BuildValue(Body)+GWebSocketProtocol.COM_CHAR_VALUE+GWebSocketProtocol.BuildValue(BodyDictionary)+GWebSocketProtocol.COM_CHAR_VALUE);
			else return null;
		}
		public string BuildToString() 
		{
			string text="{";
			// The byte[] fields are written through GConvert.ToString with the "byte[]" type name
			// and get no quote escaping, unlike Body.
			text+="\"headerdictionary\":\""+GConvert.ToString(HeaderDictionary, "byte[]")+"\"";
			// Backslashes are doubled before quotes are escaped, and a null Body becomes an empty
			// string.
			text+=",\"body\":\""+(Body ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")+"\"";
			text+=",\"bodydictionary\":\""+GConvert.ToString(BodyDictionary, "byte[]")+"\"";
			text+="}";
			return text;
		}
		public static ComSocketHttpAnswer Decode(byte[] data)//Декодировать команду из буфера
		{ 
			// The same detection as the other commands decides between text and binary parsing.
			if(GWebSocketProtocol.IsWebSocketProtocolData(data)) 
			{
				var text = Encoding.UTF8.GetString(data);
				ComSocketHttpAnswer comData = new ComSocketHttpAnswer();
				GWebSocketProtocol.GetNextValue(ref text);
				comData.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref text);
				// Both dictionary fields come back as the UTF-8 bytes of their text values, with
				// Body read between them.
				comData.HeaderDictionary = Encoding.UTF8.GetBytes(GWebSocketProtocol.GetNextValue(ref text));
				comData.Body = GWebSocketProtocol.GetNextValue(ref text);
				comData.BodyDictionary = Encoding.UTF8.GetBytes(GWebSocketProtocol.GetNextValue(ref text));
				return comData;
			} else
			using (GBufferReader stream = new GBufferReader(data))
			{stream.ReadUIN(); 
				// Reads run in initializer order, which must match the order in Build.
				return new ComSocketHttpAnswer
				{
					cl = null,
					CommandToID = stream.ReadOptimizedUIN(),
					HeaderDictionary = stream.ReadOptimizedBytes(),
					Body = stream.ReadOptimizedString(),
					BodyDictionary = stream.ReadOptimizedBytes()
				};
			}
		}
		#endregion
	}//ID команды 496E50A206D7ACF2
}
