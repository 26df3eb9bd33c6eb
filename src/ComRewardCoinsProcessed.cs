/*
 * Carries a single Status flag for the GServer command system. It has the same shape as the other
 * command structs: it turns itself into and out of a binary layout, a WebSocket text frame, a
 * JSON-like string, and positional or named string fields. The static AddEvent overloads register
 * a blank prototype and name in GCommands under Commandid, then subscribe a handler. Execute
 * decodes incoming bytes into a new copy, attaches the connection and calls that handler. Build
 * and Decode must keep the same field order.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace GServer
{

	/// <summary>
	/// Команда: ComRewardCoinsProcessed
	/// </summary>
	public delegate void _ComRewardCoinsProcessedEvent(ComRewardCoinsProcessed com);

	/// <summary>
	/// Because this is a struct, copies carry their own onCommand, so a handler added to one copy
	/// is absent from the others.
	/// </summary>
	public struct ComRewardCoinsProcessed : IGCommand
	{
		#region ===== Поля команды ======
		IGConnection cl;

		_ComRewardCoinsProcessedEvent onCommand;

		public Boolean Status;

		#endregion
		#region ==== Свойства Команды ====

		//Название команды: ComRewardCoinsProcessed
		/// <summary>
		/// Название команды: ComRewardCoinsProcessed
		/// </summary>
		public static string Commandname
		{
			get { return "ComRewardCoinsProcessed"; }
		}
		//ID Команды: 026AF0061574007F
		/// <summary>
		/// ID Команды: 026AF0061574007F
		/// </summary>
		public static UIN Commandid
		{
			// The ID text is parsed again on each access, and every GCommands call in this file is
			// keyed on the result.
			get { return UIN.LoadFromString("026AF0061574007F"); }
		}

		//ID Команды: 026AF0061574007F
		/// <summary>
		/// ID Команды: 026AF0061574007F
		/// </summary>
		public UIN CommandID
		{
			get
			{
				return Commandid;
			}
		}

		//ID цели команды
		/// <summary>
		/// ID цели команды
		/// </summary>
		public UIN CommandToID { get; set; }

		//Название команды: ComRewardCoinsProcessed
		/// <summary>
		/// Название команды: ComRewardCoinsProcessed
		/// </summary>
		public string CommandName
		{
			get
			{
				return Commandname;
			}
		}

		public override string ToString()
		{
			return Commandname;
		}

		#endregion
		#region ==== Свойства десериализации ====
		public IGConnection Client
		{
			get
			{
				return cl;
			}
			set
			{
				this.cl = value;
			}
		}

		#endregion
		#region ==== Методы для свойств десериализации ====
		public string[] GetFieldValueList(string trueValue, string falseValue)
		{
			// There is one value at index 0, matching the single name from GetFieldNameList.
			// trueValue and falseValue go unchanged to GConvert.ObjectToString.
			return new string[]{GConvert.ObjectToString(this.Status, trueValue, falseValue)};
		}

		public string[] GetFieldNameList()
		{
			return new string[]{"Status"};
		}

		/// <summary>
		/// Index 0 becomes Status. An empty array gives a command with Status false.
		/// </summary>
		public IGCommand FillCommand(string[] fieldList)
		{
			if (fieldList.Length >= 1)
			{
				return new ComRewardCoinsProcessed(){Status = GConvert.StringToObject<Boolean>(fieldList[0])};
			}
			return new ComRewardCoinsProcessed(){};
		}

		/// <summary>
		/// The lookup uses the lowercase key "status". A missing key or an empty dictionary leaves
		/// Status false.
		/// </summary>
		public IGCommand FillCommand(Dictionary<string, string> dic)
		{
			ComRewardCoinsProcessed com = new ComRewardCoinsProcessed(){};

			if (dic.Count > 0)
			{
				if (dic.ContainsKey("Status".ToLower()))
				{
					com.Status = GConvert.StringToObject<Boolean>(dic["Status".ToLower()]);
				}
			}

			return com;
		}
		#endregion
		#region ===== Методы Команды ======

		/// <summary>
		/// The data is decoded only when a handler is subscribed. Exceptions from decoding or from
		/// the handler are logged through GError.AddError and not rethrown.
		/// </summary>
		public void Execute(IGConnection client, byte[] data)
		{
			try
			{
				if (this.onCommand != null)
				{
					ComRewardCoinsProcessed com = ComRewardCoinsProcessed.Decode(data);
					// The decoded copy has a null client, so the connection is attached before the
					// handler runs.
					com.cl = client;
					this.onCommand(com);
				}
			}
			catch(Exception err)
			{
				GError.AddError("ComRewardCoinsProcessed.Execute " + err.Message);
			}
		}

		public void Execute(IGCommand com)
		{
			try
			{
				// A command of any other type is ignored without error.
				if (this.onCommand != null && com is ComRewardCoinsProcessed)
				{
					this.onCommand((ComRewardCoinsProcessed)(com));
				}
			}
			catch(Exception err)
			{
				GError.AddError("ComRewardCoinsProcessed.Execute(IGCommand) " + err.Message);
			}
		}

		public void ClearEvents()
		{
			this.onCommand = null;
		}

		#endregion
		#region ====== Работа с событиями =======

		/// <summary>
		/// Registers a blank prototype and the name once per ID. Later calls find the key and do
		/// nothing.
		/// </summary>
		static void addCommand()
		{
			if(!GCommands.ComList.ContainsKey(Commandid))
			{
				GCommands.AddCommand(Commandid, new ComRewardCoinsProcessed(){});
				GCommands.AddCommandName(Commandid, ComRewardCoinsProcessed.Commandname);
			}
		}

		public static void AddEvent(_ComRewardCoinsProcessedEvent comEvent, UIN objID)
		{
			// Registration comes first so that GCommands knows the command ID before the handler
			// is added.
			ComRewardCoinsProcessed.addCommand();
			GCommands.Add<ComRewardCoinsProcessed, _ComRewardCoinsProcessedEvent>(Commandid, comEvent, objID);
		}

		public static void AddEvent(_ComRewardCoinsProcessedEvent comEvent)
		{
			ComRewardCoinsProcessed.addCommand();
			GCommands.Add<_ComRewardCoinsProcessedEvent>(Commandid, comEvent);
		}

		public static void RemoveEvent(_ComRewardCoinsProcessedEvent comEvent, UIN objID)
		{
			GCommands.Remove<_ComRewardCoinsProcessedEvent>(Commandid, comEvent, objID);
		}

		public static void RemoveEvent(_ComRewardCoinsProcessedEvent comEvent)
		{
			GCommands.Remove<_ComRewardCoinsProcessedEvent>(Commandid, comEvent);
		}

		/// <summary>
		/// Добавить событие в группе сообщение отправляемых для объекта ComRewardCoinsProcessed. Добавляется ко всем объектам ComRewardCoinsProcessed
		/// </summary>
		public void AddEvent<T>(T e)
		{
			// A delegate of any other type is ignored without error.
			if(e is _ComRewardCoinsProcessedEvent)
			{
				this.onCommand += (_ComRewardCoinsProcessedEvent)(object)e;
			}
		}

		/// <summary>
		/// Удалить событие в группе сообщение отправляемых для объекта ComRewardCoinsProcessed
		/// </summary>
		public void RemoveEvent<T>(T e)
		{
			if(e is _ComRewardCoinsProcessedEvent)
			{
				this.onCommand -= (_ComRewardCoinsProcessedEvent)(object)e;
			}
		}

		/// <summary>
		/// Удалить все подписки для от сообщений от данного объекта
		/// </summary>
		public void RemoveModuleEvents(UIN dmid)
		{
			GCommands.RemoveByModule(dmid);
		}

		/// <summary>
		/// Добавить сообщение ComRewardCoinsProcessed для объекта с известным UIN
		/// </summary>
		public void AddEvent<T>(UIN dmid, T e)
		{
			if(e is _ComRewardCoinsProcessedEvent)
			{
				// The module record and the subscription are changed together under
				// GCommands.ComLocker, so code holding that lock sees both or neither.
				lock(GCommands.ComLocker)
				{
					if(!GCommands.OnCommandList.ContainsKey(dmid))
					{
						// The list for a module ID is created the first time that ID is used.
						GCommands.OnCommandList[dmid] = new List<GModuleCommandItem>();
					}
					GCommands.OnCommandList[dmid].Add(new GModuleCommandItem(){CommandID = this.CommandID, CommandEvent = e});
					this.onCommand += (_ComRewardCoinsProcessedEvent)(object)e;
				}
			}
		}

		public void RemoveEvent<T>(UIN dmid, T e)
		{
		}

		#endregion
		#region ====== Упаковка/распаковка команды ======
		public byte[] Build()
		{
			using (GBufferWriter writer = new GBufferWriter())
			{
				// The plain command ID comes first and Decode skips it. CommandToID and Status
				// follow in optimized form, in the order Decode reads them.
				writer.Write(this.CommandID);
				writer.WriteOptimized(this.CommandToID);

				writer.WriteOptimized(this.Status);
				return writer.ToArray();
			}
		}

		public byte[] Build(GProtocolType pType)
		{
			if(pType == GProtocolType.Default)
			{
				return this.Build();
			}
			if(pType == GProtocolType.WebSocket)
			{
				// The frame joins the command ID, target ID and Status with the GWebSocketProtocol
				// markers, in the same order Decode reads them.
				return System.Text.Encoding.UTF8.GetBytes(
					GWebSocketProtocol.COM_CHAR_FIRST + this.CommandID + GWebSocketProtocol.COM_CHAR_VALUE +
					this.CommandToID + GWebSocketProtocol.COM_CHAR_VALUE +
					GWebSocketProtocol.BuildValue(this.Status) + GWebSocketProtocol.COM_CHAR_END
				);
			}
			// Any other protocol type, Json included, gives null.
			return null;
		}

		public string BuildToString()
		{
			string s = "{";
			// Example: Status true gives {"status":"True"}, because Boolean.ToString writes "True"
			// or "False" with a capital letter.
			s += "\"status\":\"" + this.Status.ToString().Replace("\"", "\\\"") + "\"";
			s += "}";
			return s;
		}

		public static ComRewardCoinsProcessed Decode(byte[] data)
		{
			// Data recognised as a WebSocket frame takes this branch. Anything else is read as the
			// binary layout from Build().
			if(GWebSocketProtocol.IsWebSocketProtocolData(data))
			{
				string text = System.Text.Encoding.UTF8.GetString(data);
				ComRewardCoinsProcessed com = new ComRewardCoinsProcessed();

				// The first value is the command ID, which is already known, so it is skipped.
				GWebSocketProtocol.GetNextValue(ref text);
				com.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref text);

				// Convert.ToBoolean accepts "true" or "false" in any case and throws on other
				// text. Execute catches and logs that.
				com.Status = Convert.ToBoolean(GWebSocketProtocol.GetNextValue(ref text));
				return com;
			}
			using (GBufferReader reader = new GBufferReader(data))
			{
				// The leading command ID is read and discarded, matching the first write in
				// Build().
				reader.ReadUIN("Command = ComRewardCoinsProcessed.Pusto");
				return new ComRewardCoinsProcessed(){
					cl = null,
					CommandToID = reader.ReadOptimizedUIN("Command = ComRewardCoinsProcessed.CommandToID"),
					Status = reader.ReadOptimizedBoolean("Command = ComRewardCoinsProcessed.Status")
				};
			}
		}

		#endregion

	}
}
