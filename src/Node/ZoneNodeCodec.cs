/*
 * Converts between messages and byte frames made of a 4-byte signed type id followed by the
 * message body. Decoding copies the frame into a reused input stream, looks up the type id in the
 * factory, creates and reads the message, and lets battle messages finish reading against the
 * templates. Encoding does the reverse into a reused output buffer. Because both streams are
 * reused, one instance must not serve several threads at once, and an encoded segment stays valid
 * only until the next encode.
 */
using System;
using System.IO;
using CommonAI.Zone;
using CommonLang.Log;
using CommonLang.Property;

namespace XmdsServerNode.Node {
	public class ZoneNodeCodec {
		#region Fields
		private const int FIXED_HEADER_SIZE = 4;
		private const int DEFAULT_BUFFER_SIZE = 1024;

		private Logger log =  LoggerFactory.GetLogger("BattleCodec");

		private MemoryStream input;
		private MemoryStream output;
		private CommonLang.IO.InputStream reader;
		private CommonLang.IO.OutputStream writer;
		private ArraySegment<byte> ZERO_BUFF = new ArraySegment<byte>(new byte[0]);

		private CommonLang.IO.IExternalizableFactory factory = null;
		/// <summary>
		/// Read from ZoneNodeManager when the codec is created, so the templates must already be
		/// loaded by then.
		/// </summary>
		CommonAI.Zone.TemplateManager templates = ZoneNodeManager.Templates.Templates;
		#endregion
		#region Constructors

		public ZoneNodeCodec(CommonLang.IO.IExternalizableFactory externalizableFactory) {
			factory = externalizableFactory;
			input = new MemoryStream(DEFAULT_BUFFER_SIZE);
			output = new MemoryStream(DEFAULT_BUFFER_SIZE);
			reader = new CommonLang.IO.InputStream(input, factory);
			writer = new CommonLang.IO.OutputStream(output, factory);
		}

        #endregion
        #region Properties
        public CommonLang.IO.IExternalizableFactory Factory
        {
            get
            {
                return factory;
            }
        }
        #endregion 
        #region Methods

        public bool doDecode(byte[] data, out CommonLang.Protocol.IMessage message) {
            input.Position = 0;
            input.Write(data, 0, data.Length);
            input.Position = 0;

            int type = reader.GetS32();
            
            // An id the factory does not know is logged and reported as false, with a null
            // message.
            Type t = factory.GetType(type);
            if(t == null) {
                log.Error("Unknow Protocol : >>>" + type + "<<<");
                message = null;
                return false;
            }

            CommonLang.Protocol.IMessage msg = (CommonLang.Protocol.IMessage)ReflectionUtil.CreateInstance(t);
            msg.ReadExternal(reader);

            if(msg is BattleMessage) {
                ((BattleMessage)msg).EndRead(templates);
            }
            // Records the type id and the number of bytes read for this frame.
            CommonAI.ZoneServer.CYVATROModule.CYVATROServerProfile.RecordRecv(type, input.Position);
            message = msg;
            return true;
        }

		public bool doEncode(CommonLang.Protocol.IMessage message, out ArraySegment<byte> data) {
			int type = factory.GetTypeID(message.GetType());
			// A type id of 0 means the message type is not registered with the factory.
			if(type == 0)
			{
				log.Error("Unknow Protocol : >>>" + type + "<<< - " + message.GetType().FullName);
				data = ZERO_BUFF;
				return false;
			}
            if (message is BattleMessage) {
                ((BattleMessage)message).BeforeWrite(templates);
            }

			output.Position = 0;
			writer.PutS32(type);
			message.WriteExternal(writer);

            int len = (int)output.Position;

            // The segment points into the shared output buffer; it is not a copy, so the next
            // encode overwrites it.
            data = new ArraySegment<byte>(output.GetBuffer(), 0, len);
			return true;
		}
		#endregion
	}
}
