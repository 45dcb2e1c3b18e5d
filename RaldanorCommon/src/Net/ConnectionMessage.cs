/*
 * Builds and reads XML request and response messages for a connection. ConnectionMessage provides
 * the loading path: a stream or text reader becomes an XmlDocument whose root element goes to the
 * message's LoadFromXml, while GetXml builds text by string concatenation. ClientRequest holds an
 * OperationCollection, which creates one item per Operation child; subclasses swap in their own
 * collection and item types through virtual factory methods. OperationType, OperationSource and
 * ResultType are bases whose string parsing and text are left to subclasses.
 */
namespace Raldanor.Common.Net
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using System.Xml;

	public abstract class ConnectionMessage : IXmlParser
	{
		public abstract void LoadFromXml(XmlNode xmlRootNode);
		public abstract string GetXml();

		/// <summary>
		/// Rewinds to position 0 first, so a stream that was just written can be read back; the
		/// stream must be seekable.
		/// </summary>
		public static void LoadFromXMLStream(Stream stream, IXmlParser parser)
		{
			stream.Position = 0;
			StreamReader sr = new StreamReader(stream, new UTF8Encoding());
			LoadFromXMLTextReader(sr, parser);
		}
		/// <summary>
		/// Whitespace-only nodes are dropped, so the FirstChild loops see only real nodes, and a
		/// null XmlResolver keeps external resources from being resolved. A root without children
		/// throws XmlException, and the reader is closed on every path.
		/// </summary>
		public static void LoadFromXMLTextReader(TextReader textReader, IXmlParser parser)
		{
			XmlTextReader xmlReader = new XmlTextReader(textReader);
			xmlReader.WhitespaceHandling = WhitespaceHandling.None;
			xmlReader.XmlResolver = null;
			XmlDocument xmlDoc = new XmlDocument();

			try
			{
				xmlDoc.Load(xmlReader);

				if (!xmlDoc.DocumentElement.HasChildNodes) throw new XmlException("Node arrel buit");
				parser.LoadFromXml(xmlDoc.DocumentElement);
			}
			catch (XmlException xmlException)
			{
				if (xmlReader != null) xmlReader.Close();
				throw xmlException;
			}
			finally
			{
				if (xmlReader != null) xmlReader.Close();
			}
		}

		/// <summary>
		/// Escapes the value through Data.ValidateXmlString so it can sit inside an attribute or
		/// element text; the XML reader decodes it back to the original.
		/// </summary>
		public static string ParseXmlValue(string value)
		{
			return Data.ValidateXmlString(value);
		}

		#region IXmlParser Members

		/// <summary>
		/// Forwards to the abstract method, so IXmlParser callers and subclasses reach the same
		/// override.
		/// </summary>
		void IXmlParser.LoadFromXml(XmlNode xmlRootNode)
		{
			LoadFromXml(xmlRootNode);
		}

		#endregion
	}

	public class ClientRequest : ConnectionMessage
	{
		private OperationCollection _operations;
		public OperationCollection Operations
		{
			get { return _operations; }
		}

		/// <summary>
		/// CreateOperationCollection is virtual and called here, so a subclass override runs before
		/// that subclass's own constructor body.
		/// </summary>
		public ClientRequest()
		{
			_operations = CreateOperationCollection();
		}

		protected virtual OperationCollection CreateOperationCollection()
		{
			return new OperationCollection();
		}

		/// <summary>
		/// Element names are compared without regard to case. Children other than Operations are
		/// ignored, and each Operations child appends to the same collection.
		/// </summary>
		public override void LoadFromXml(XmlNode xmlParentNode)
		{
			if (!xmlParentNode.HasChildNodes) throw new XmlException("Node Request buit");

			for (XmlNode node = xmlParentNode.FirstChild; node != null; node = node.NextSibling)
			{
				if (node.Name.ToUpper() == "Operations".ToUpper()) _operations.LoadFromXml(node);
			}
		}

		/// <summary>
		/// Text is concatenated as it is, so each Operation's GetXml must escape its own values,
		/// for example through ParseXmlValue.
		/// </summary>
		public override string GetXml()
		{
			return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
				"<" + "Request" + ">\r\n" +
				_operations.GetXml() +
				"</" + "Request" + ">\r\n";
		}
	}

	/// <summary>
	/// Backed by an untyped ArrayList; the indexer and the typed enumerator cast each item to
	/// Operation.
	/// </summary>
	public class OperationCollection : ConnectionMessage, ICollection<Operation>
	{
		private ArrayList _operations = new ArrayList();

		public int Count
		{
			get { return _operations.Count; }
		}

		public Operation this[int index]
		{
			get { return (Operation)_operations[index]; }
		}

		public void Add(Operation operation)
		{
			_operations.Add(operation);
		}

		protected virtual Operation CreateOperation()
		{
			return new Operation();
		}

		#region ICollection Members

		void ICollection<Operation>.Add(Operation item)
		{
			_operations.Add(item);
		}

		public bool Contains(Operation item)
		{
			return _operations.Contains(item);
		}

		public void CopyTo(Operation[] array, int arrayIndex)
		{
			_operations.CopyTo(array, arrayIndex);
		}

		public bool IsReadOnly
		{
			get { return _operations.IsReadOnly; }
		}

		/// <summary>
		/// Checks Contains first, so the result reports whether an item was actually removed.
		/// </summary>
		public bool Remove(Operation item)
		{
			if (Contains(item))
			{
				_operations.Remove(item);
				return true;
			}

			return false;
		}

		public void Clear()
		{
			_operations.Clear();
		}

		IEnumerator<Operation> IEnumerable<Operation>.GetEnumerator()
		{
			foreach (Operation operation in _operations)
			{
				yield return operation;
			}
		}

		public IEnumerator GetEnumerator()
		{
			return _operations.GetEnumerator();
		}

		/// <summary>
		/// Appends to the existing items without clearing them, so loading twice doubles the list.
		/// </summary>
		public override void LoadFromXml(XmlNode xmlParentNode)
		{
			if (!xmlParentNode.HasChildNodes) throw new XmlException("Node operacions buit");

			for (XmlNode node = xmlParentNode.FirstChild; node != null; node = node.NextSibling)
			{
				if (node.Name.ToUpper() == "Operation".ToUpper())
				{
					Operation operation = this.CreateOperation();
					operation.LoadFromXml(node);
					Add(operation);
				}
			}
		}

		public override string GetXml()
		{
			string operationRn = string.Empty;
			foreach (Operation operation in _operations)
			{
				operationRn += operation.GetXml();
			}

			return "<" + "Operations" + ">\r\n" +
				operationRn +
				"</" + "Operations" + ">\r\n";
		}

		#endregion
	}

	/// <summary>
	/// Same loop as the base, but it builds OperationResponse items, which Add accepts as
	/// Operation.
	/// </summary>
	public class OperationResponseCollection : OperationCollection
	{
		protected virtual OperationResponse CreateOperationResponse()
		{
			return new OperationResponse();
		}

		public override void LoadFromXml(XmlNode xmlParentNode)
		{
			if (!xmlParentNode.HasChildNodes) throw new XmlException("Node operacions buit");

			for (XmlNode node = xmlParentNode.FirstChild; node != null; node = node.NextSibling)
			{
				if (node.Name.ToUpper() == "Operation".ToUpper())
				{
					OperationResponse operation = this.CreateOperationResponse();
					operation.LoadFromXml(node);
					Add(operation);
				}
			}
		}
	}

	/// <summary>
	/// The string constructor calls the virtual ParseFromString, so a subclass's parsing runs
	/// before its own constructor body. The base keeps no value and prints an empty string.
	/// </summary>
	public class OperationType
	{
		public OperationType() { }

		public OperationType(String value)
		{
			ParseFromString(value);
		}

		public virtual void ParseFromString(String str)
		{
		}

		public override string ToString()
		{
			return String.Empty;
		}
	}

	/// <summary>
	/// Same pattern as OperationType: the string constructor defers to the virtual ParseFromString,
	/// and the base prints an empty string.
	/// </summary>
	public class OperationSource
	{
		public OperationSource() { }

		public OperationSource(String value)
		{
			ParseFromString(value);
		}

		public virtual void ParseFromString(String str)
		{
		}

		public override string ToString()
		{
			return String.Empty;
		}
	}

	/// <summary>
	/// Same pattern as OperationType, used for operation results.
	/// </summary>
	public class ResultType
	{
		public ResultType() { }

		public ResultType(String value)
		{
			ParseFromString(value);
		}

		public virtual void ParseFromString(String str)
		{
		}

		public override string ToString()
		{
			return String.Empty;
		}
	}
}
