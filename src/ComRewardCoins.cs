/*
 * Carries a coin reward for one player, as PlayerId and CoinsCount, through the GServer command
 * system. The struct turns itself into and out of a binary layout (GBufferWriter/GBufferReader), a
 * WebSocket text frame, a JSON-like string, and positional or named string fields. Handlers are
 * subscribed through the static AddEvent overloads, which first put a blank prototype and the
 * command name into GCommands under Commandid. Incoming bytes then reach Execute, which decodes a
 * fresh copy, attaches the connection and calls the subscribed delegate. Build and Decode must
 * write and read the fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace GServer
{

	/// <summary>
	/// Команда: ComRewardCoins
	/// </summary>
	public delegate void _ComRewardCoinsEvent(ComRewardCoins com);

	/// <summary>
	/// Because this is a struct, each assignment or boxing copies onCommand along with the data, so
	/// a handler added to one copy is absent from other copies.
	/// </summary>
	public struct ComRewardCoins : IGCommand
	{
		#region ===== Поля команды ======
		IGConnection cl;

		_ComRewardCoinsEvent onCommand;

		public String PlayerId;
		public Int32 CoinsCount;

		#endregion
		#region ==== Свойства Команды ====

		//Название команды: ComRewardCoins
		/// <summary>
		/// Название команды: ComRewardCoins
		/// </summary>
		public static string Commandname
		{
			get { return "ComRewardCoins"; }
		}
		//ID Команды: 16F01F0600016E15
		/// <summary>
		/// ID Команды: 16F01F0600016E15
		/// </summary>
		public static UIN Commandid
		{
			// The ID text is parsed again on each access, and every GCommands call in this file is
			// keyed on the result.
			get { return UIN.LoadFromString("16F01F0600016E15"); }
		}

		//ID Команды: 16F01F0600016E15
		/// <summary>
		/// ID Команды: 16F01F0600016E15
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

		//Название команды: ComRewardCoins
		/// <summary>
		/// Название команды: ComRewardCoins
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
			// The values come out in the same order as GetFieldNameList, and trueValue and
			// falseValue are passed unchanged to GConvert.ObjectToString for each field.
			return new string[]{GConvert.ObjectToString(this.PlayerId, trueValue, falseValue),
				GConvert.ObjectToString(this.CoinsCount, trueValue, falseValue)};
		}

		public string[] GetFieldNameList()
		{
			return new string[]{"PlayerId",
				"CoinsCount"};
		}

		/// <summary>
		/// This is the positional counterpart of GetFieldValueList: index 0 is PlayerId and index 1
		/// is CoinsCount. Extra entries are ignored, and fewer than two entries give a command with
		/// default fields.
		/// </summary>
		public IGCommand FillCommand(string[] fieldList)
		{
			if (fieldList.Length >= 2)
			{
				return new ComRewardCoins(){PlayerId = GConvert.StringToObject<String>(fieldList[0]),
					CoinsCount = GConvert.StringToObject<Int32>(fieldList[1])};
			}
			if (this.PlayerId == null)
			{
				this.PlayerId = "";
			}
			return new ComRewardCoins(){};
		}

		/// <summary>
		/// Keys are looked up in lowercase ("playerid", "coinscount"), so other casing only matches
		/// if the dictionary's comparer ignores case. A missing key leaves CoinsCount at 0.
		/// </summary>
		public IGCommand FillCommand(Dictionary<string, string> dic)
		{
			ComRewardCoins com = new ComRewardCoins(){};

			if (dic.Count > 0)
			{
				if (dic.ContainsKey("PlayerId".ToLower()))
				{
					com.PlayerId = GConvert.StringToObject<String>(dic["PlayerId".ToLower()]);
				}
				if (dic.ContainsKey("CoinsCount".ToLower()))
				{
					com.CoinsCount = GConvert.StringToObject<Int32>(dic["CoinsCount".ToLower()]);
				}
			}
			// A null or missing PlayerId is turned into "", so this path never returns a null
			// PlayerId.
			if (com.PlayerId == null)
			{
				com.PlayerId = "";
			}

			return com;
		}
		#endregion
		#region ===== Методы Команды ======

		/// <summary>
		/// The data is decoded only when a handler is subscribed. Exceptions from decoding or from
		/// the handler, such as a non-numeric count in a WebSocket frame, are logged through
		/// GError.AddError and not rethrown.
		/// </summary>
		public void Execute(IGConnection client, byte[] data)
		{
			try
			{
				if (this.onCommand != null)
				{
					ComRewardCoins com = ComRewardCoins.Decode(data);
					// The decoded copy starts with a null client, so the connection is attached
					// before the handler sees the command.
					com.cl = client;
					this.onCommand(com);
				}
			}
			catch(Exception err)
			{
				GError.AddError("ComRewardCoins.Execute " + err.Message);
			}
		}

		public void Execute(IGCommand com)
		{
			try
			{
				// A command of any other type is ignored without error.
				if (this.onCommand != null && com is ComRewardCoins)
				{
					this.onCommand((ComRewardCoins)(com));
				}
			}
			catch(Exception err)
			{
				GError.AddError("ComRewardCoins.Execute(IGCommand) " + err.Message);
			}
		}

		public void ClearEvents()
		{
			this.onCommand = null;
		}

		#endregion
		#region ====== Работа с событиями =======

		/// <summary>
		/// Registers the command once per ID, storing a blank instance as prototype and its name.
		/// Later calls find the key already present and do nothing.
		/// </summary>
		static void addCommand()
		{
			if(!GCommands.ComList.ContainsKey(Commandid))
			{
				GCommands.AddCommand(Commandid, new ComRewardCoins(){});
				GCommands.AddCommandName(Commandid, ComRewardCoins.Commandname);
			}
		}

		public static void AddEvent(_ComRewardCoinsEvent comEvent, UIN objID)
		{
			// Registration has to come first so that GCommands knows this command ID before the
			// handler is added.
			ComRewardCoins.addCommand();
			GCommands.Add<ComRewardCoins, _ComRewardCoinsEvent>(Commandid, comEvent, objID);
		}

		public static void AddEvent(_ComRewardCoinsEvent comEvent)
		{
			ComRewardCoins.addCommand();
			GCommands.Add<_ComRewardCoinsEvent>(Commandid, comEvent);
		}

		public static void RemoveEvent(_ComRewardCoinsEvent comEvent, UIN objID)
		{
			GCommands.Remove<_ComRewardCoinsEvent>(Commandid, comEvent, objID);
		}

		public static void RemoveEvent(_ComRewardCoinsEvent comEvent)
		{
			GCommands.Remove<_ComRewardCoinsEvent>(Commandid, comEvent);
		}

		/// <summary>
		/// Добавить событие в группе сообщение отправляемых для объекта ComRewardCoins. Добавляется ко всем объектам ComRewardCoins
		/// </summary>
		public void AddEvent<T>(T e)
		{
			// A delegate of any other type is ignored without error.
			if(e is _ComRewardCoinsEvent)
			{
				this.onCommand += (_ComRewardCoinsEvent)(object)e;
			}
		}

		/// <summary>
		/// Удалить событие в группе сообщение отправляемых для объекта ComRewardCoins
		/// </summary>
		public void RemoveEvent<T>(T e)
		{
			if(e is _ComRewardCoinsEvent)
			{
				this.onCommand -= (_ComRewardCoinsEvent)(object)e;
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
		/// Добавить сообщение ComRewardCoins для объекта с известным UIN
		/// </summary>
		public void AddEvent<T>(UIN dmid, T e)
		{
			if(e is _ComRewardCoinsEvent)
			{
				// The per-module record and the subscription are changed together under
				// GCommands.ComLocker, so other code holding that lock sees both or neither.
				lock(GCommands.ComLocker)
				{
					if(!GCommands.OnCommandList.ContainsKey(dmid))
					{
						// The list for a module ID is created the first time that ID is used.
						GCommands.OnCommandList[dmid] = new List<GModuleCommandItem>();
					}
					GCommands.OnCommandList[dmid].Add(new GModuleCommandItem(){CommandID = this.CommandID, CommandEvent = e});
					this.onCommand += (_ComRewardCoinsEvent)(object)e;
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
				// The command ID is written first in plain form, and Decode reads and drops it.
				// The target ID and fields follow in optimized form, in the order Decode reads
				// them.
				writer.Write(this.CommandID);
				writer.WriteOptimized(this.CommandToID);

				writer.WriteOptimized(this.PlayerId);
				writer.WriteOptimized(this.CoinsCount);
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
				// The frame joins the command ID, target ID, PlayerId and CoinsCount with the
				// GWebSocketProtocol markers, in the same order Decode reads them.
				return System.Text.Encoding.UTF8.GetBytes(
					GWebSocketProtocol.COM_CHAR_FIRST + this.CommandID + GWebSocketProtocol.COM_CHAR_VALUE +
					this.CommandToID + GWebSocketProtocol.COM_CHAR_VALUE +
					GWebSocketProtocol.BuildValue(this.PlayerId) + GWebSocketProtocol.COM_CHAR_VALUE +
					GWebSocketProtocol.BuildValue(this.CoinsCount) + GWebSocketProtocol.COM_CHAR_END
				);
			}
			// Any other protocol type, Json included, gives null.
			return null;
		}

		public string BuildToString()
		{
			// The Replace calls below cannot run on null, so a null PlayerId is replaced with ""
			// on this instance itself.
			if(this.PlayerId == null)
			{
				this.PlayerId = "";
			}
			// Example: PlayerId a"b with 25 coins gives {"playerid":"a\"b","coinscount":"25"}. The
			// lowercase keys match what FillCommand(Dictionary) looks up.
			string s = "{";
			// Backslashes and double quotes are escaped. Both values are written as JSON strings, so
			// the count appears as e.g. "coinscount":"25".
			s += "\"playerid\":\"" + this.PlayerId.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
			s += ",\"coinscount\":\"" + this.CoinsCount.ToString().Replace("\"", "\\\"") + "\"";
			s += "}";
			return s;
		}

		public static ComRewardCoins Decode(byte[] data)
		{
			// Data recognised as a WebSocket frame takes this branch. Anything else is read as the
			// binary layout written by Build().
			if(GWebSocketProtocol.IsWebSocketProtocolData(data))
			{
				string text = System.Text.Encoding.UTF8.GetString(data);
				ComRewardCoins com = new ComRewardCoins();

				// The first value is the command ID, which is already known, so it is skipped.
				GWebSocketProtocol.GetNextValue(ref text);
				com.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref text);

				com.PlayerId = GWebSocketProtocol.GetNextValue(ref text);
				// Convert.ToInt32 throws on a non-numeric value, and Execute catches and logs
				// that.
				com.CoinsCount = Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref text));
				return com;
			}
			using (GBufferReader reader = new GBufferReader(data))
			{
				// The leading command ID is read and discarded, matching the first write in
				// Build().
				reader.ReadUIN("Command = ComRewardCoins.Pusto");
				return new ComRewardCoins(){
					cl = null,
					CommandToID = reader.ReadOptimizedUIN("Command = ComRewardCoins.CommandToID"),
					PlayerId = reader.ReadOptimizedString("Command = ComRewardCoins.PlayerId"),
					CoinsCount = reader.ReadOptimizedInt32("Command = ComRewardCoins.CoinsCount")
				};
			}
		}

		#endregion

	}
}
