/*
 * Generates MessagePack and StreamJsonRpc C# source from a model assembly and writes it to disk.
 * Generate picks the model types, clears the shared static builders, adds file headers, and calls
 * GenerateCodeForType once per type to append that type's code. It then wraps the accumulated
 * workspace members into interfaces and an RPCWorkspace class and writes five files. The server
 * formatter can only serialize and the proxy formatter can only deserialize, so both sides depend
 * on the same DataField list order.
 */
using System.Reflection;
using System.Text;

namespace ALBELOR.RPC
{
	public class TypeGenerator
	{
		/// <summary>
		/// These builders are static; each call to Generate clears them before it appends.
		/// </summary>
		private static StringBuilder
			FormatterCode = new StringBuilder(),
			ProxyCode = new StringBuilder(),
			WorkspaceInterfaceCode = new StringBuilder(),
			WorkspaceImplementationCode = new StringBuilder()
		;

		/// <summary>
		/// Empty marker type used only as the PropType of the Id entry, so the field helpers can
		/// treat Id as an int on the wire.
		/// </summary>
		private class ObjectID { }
		private class DataField
		{
			/// <summary>
			/// Position in the serialized array; also makes pattern variable names unique inside
			/// one generated Serialize method.
			/// </summary>
			public int Index;
			public string PropName, FieldName;
			public Type PropType;
		}

		public static void Generate( string modelNamespace, string remotingNamespace, Assembly modelAssembly, string modelPath, string remotingPath )
		{
			// Only types two levels below a base whose full name starts with
			// "ALBELOR.Data.DataObject" count as models; direct subclasses are skipped.
			bool isModelTypeToGenerate( Type t ) => t.BaseType?.BaseType?.FullName?.StartsWith( "ALBELOR.Data.DataObject" ) ?? false;

			// Creates the target folder if it is missing and overwrites any existing file at the
			// path.
			void writeCodeFile( string basePath, string relPath, string code )
			{
				var path = Path.Combine( basePath, relPath );
				var folder = Path.GetDirectoryName( path );
				if (!Directory.Exists( folder ))
					Directory.CreateDirectory( folder );
				File.WriteAllText( path, code );
			}

			// If no type passes the filter, the exception below fires before the builders are
			// cleared, so nothing is written.
			var modelTypes = modelAssembly.GetTypes().Where( isModelTypeToGenerate ).ToArray();
			if (modelTypes.Length == 0)
				throw new Exception( "no model types found in assembly with base type albelor.data.dataobject" );

			foreach (var code in new[] { FormatterCode, ProxyCode, WorkspaceInterfaceCode, WorkspaceImplementationCode })
				code.Clear();

			FormatterCode.Append( $@"// generated code, do not touch!
using System;
using MessagePack;
using MessagePack.Formatters;
using ALBELOR.Data;
using {modelNamespace}.Model;

namespace {modelNamespace}.RPC.Formatter;
" );

			ProxyCode.Append( $@"// generated code, do not touch!
#pragma warning disable CS8601, CS8618, CS8603

using MessagePack;
using MessagePack.Formatters;
using System;

namespace {remotingNamespace}.Proxy;
" );

			foreach (var modelType in modelTypes)
				GenerateCodeForType( modelType );

			// The same member list fills both IWorkspace interfaces, so the client proxy and the
			// server declare identical method signatures.
			var proxyWorkspaceInterfaceCode = $@"// generated code, do not touch!
namespace {remotingNamespace}.Proxy;

public interface IWorkspace
{{
{WorkspaceInterfaceCode}
}}
";

			var workspaceInterfaceCode = $@"// generated code, do not touch!
using {modelNamespace}.Model;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace {modelNamespace}.RPC;

public interface IWorkspace
{{
{WorkspaceInterfaceCode}
}}
";
			// The generated RPCWorkspace rejects a null Workspace at construction. It streams list
			// results through StreamJsonRpc's AsAsyncEnumerable, reading ahead at most 100 items.
			var workspaceCode = $@"// generated code, do not touch!
using {modelNamespace}.Model;
using StreamJsonRpc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace {modelNamespace}.RPC;

public class RPCWorkspace : IWorkspace
{{
    private static readonly JsonRpcEnumerableSettings BatchSettings = new() {{ MaxReadAhead = 100 }};
    private readonly Workspace Workspace;

    public RPCWorkspace(Workspace workspace) => Workspace = workspace ?? throw new Exception( ""missing workspace for rpcworkspace init"" );

    private static IAsyncEnumerable<T> AsyncEnum<T>(IEnumerable<T> enumeration, CancellationToken cancellationToken ) =>
        enumeration.AsAsyncEnumerable(BatchSettings, cancellationToken);

{WorkspaceImplementationCode}
}}
";
			// Model-side files go under modelPath and proxy-side files under remotingPath; every
			// call overwrites all five.
			writeCodeFile( modelPath, "IWorkspace.cs", workspaceInterfaceCode );
			writeCodeFile( modelPath, "Formatter.cs", FormatterCode.ToString() );
			writeCodeFile( modelPath, "RPCWorkspace.cs", workspaceCode );

			writeCodeFile( remotingPath, "Proxy.cs", ProxyCode.ToString() );
			writeCodeFile( remotingPath, "IWorkspace.cs", proxyWorkspaceInterfaceCode );
		}

		private static void GenerateCodeForType( Type modelType )
		{
			// Properties and fields come from the model's direct base class, and DeclaredOnly
			// keeps members inherited from higher bases out of the list.
			var baseType = modelType.BaseType!;
			var props = baseType.GetProperties( BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly );
			var fields = baseType.GetFields( BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.Instance );


			// Id and ALBELORVersion always take indices 0 and 1, and the remaining fields follow
			// in the order reflection returns them. Writer, reader and proxy are all generated
			// from this one list, so that shared order is the wire format.
			var dataFields =
				new List<DataField>() { new DataField { PropName = "Id", PropType = typeof( ObjectID ), FieldName = "_Id" }, new DataField { PropName = "ALBELORVersion", PropType = typeof( int ), FieldName = "_ALBELORVersion" } }
				.Concat( fields
					.Select( field =>
					{
						// First throws when a non-public field has no public property whose name,
						// prefixed with an underscore, matches it. Every such field on the base
						// therefore needs a partner property.
						var prop = props.First( p => "_" + p.Name == field.Name );
						return new DataField { PropName = prop.Name, FieldName = field.Name, PropType = prop.PropertyType };
					} )
				).ToArray();

			// Example: a base with _Name (string) and _Owner (an interface) gives Id 0,
			// ALBELORVersion 1, Name 2, Owner 3, and a count of 4.
			var fieldIndex = 0;
			foreach (var field in dataFields)
				field.Index = fieldIndex++;

			var objectFieldCount = fieldIndex;

			// A null value is written as nil. Otherwise an array header of objectFieldCount is
			// written, followed by one write per field in index order.
			FormatterCode.Append( $@"
public class {modelType.Name}Formatter : IMessagePackFormatter<{modelType.Name}>
{{
    public void Serialize( ref MessagePackWriter writer, {modelType.Name} value, MessagePackSerializerOptions options )
    {{
        if (value == null) {{ writer.WriteNil(); return; }}
        writer.WriteArrayHeader( {objectFieldCount} ); {string.Concat( dataFields.Select( WriteFieldCode ) )}            
    }}
    public {modelType.Name} Deserialize( ref MessagePackReader reader, MessagePackSerializerOptions options ) =>
        throw new Exception( $""deserialize of {modelType.Name} unsupported"" );
}}
" );

			// The proxy reads each element into a local named after the property, then assigns
			// them all in one object initializer. An array length that differs from the field
			// count throws. DepthStep and Depth-- bracket the read for MessagePack's depth
			// tracking.
			ProxyCode.Append( $@"
public partial class {modelType.Name}
{{ {string.Concat( dataFields.Select( DefineFieldCode ) )}
}}

public class {modelType.Name}Formatter : IMessagePackFormatter<{modelType.Name}>
{{
    public void Serialize( ref MessagePackWriter writer, {modelType.Name} value, MessagePackSerializerOptions options ) =>
        throw new Exception( $""serialize of {modelType.Name} unsupported"" );
    public {modelType.Name} Deserialize( ref MessagePackReader reader, MessagePackSerializerOptions options )
    {{
        if (reader.TryReadNil()) return null;
        options.Security.DepthStep( ref reader );
        var count = reader.ReadArrayHeader();
        if (count != {dataFields.Length}) throw new Exception(); {string.Concat( dataFields.Select( ReadFieldCode ) )}
        reader.Depth--;
        return new {modelType.Name} {{ {string.Concat( dataFields.Select( SetFieldCode ) )} 
        }};
    }}
}}
        " );

			// Each type gets a single-id getter, a params-array overload, and a streamed list.
			WorkspaceInterfaceCode.Append( $@"
    Task<{modelType.Name}> Get{modelType.Name}( int id );
    Task<{modelType.Name}[]> Get{modelType.Name}( params int[] id );
    IAsyncEnumerable<{modelType.Name}> Get{modelType.Name}List(CancellationToken cancellationToken);
" );
			// Lookups go through the workspace's Mapper indexer and cast the result to the model
			// type.
			WorkspaceImplementationCode.Append( $@"
    public async Task<{modelType.Name}> Get{modelType.Name}(int id) => ({modelType.Name})Workspace.{modelType.Name}Mapper[id];
    public async Task<{modelType.Name}[]> Get{modelType.Name}(params int[] id) => id.Select(id => ({modelType.Name})Workspace.{modelType.Name}Mapper[id]).ToArray();
    public IAsyncEnumerable<{modelType.Name}> Get{modelType.Name}List(CancellationToken cancellationToken) => AsyncEnum(Workspace.{modelType.Name}List(), cancellationToken);
" );
		}

		private static string WriteFieldCode( DataField field )
		{
			var type = field.PropType;
			var fieldAccessor = "value." + field.FieldName;

			// Id is cast to int, matching the ReadInt32 that IsIntBackedType selects on the proxy
			// side.
			if (type == typeof( ObjectID ))
				return "\n        writer.Write( (int)" + fieldAccessor + " );";
			// ToBinary packs the DateTime into an Int64, which ReadFieldCode turns back with
			// DateTime.FromBinary.
			if (type == typeof( DateTime ))
				return $"\n        writer.Write( {fieldAccessor}.ToBinary() );";
			if (type == typeof( decimal ))
				return "\n        NativeDecimalFormatter.Instance.Serialize( ref writer, " + fieldAccessor + ", options );";
			// An interface-typed reference goes on the wire as the referenced DataObject's _Id, or 0
			// when the field is null (or not a DataObject). The proxy sees only that int.
			if (type.IsInterface)
				return $"\n        writer.Write( {fieldAccessor} is DataObject ido{field.Index} ? (int)ido{field.Index}._Id : 0 );";

			// Any other type relies on a MessagePackWriter.Write overload for the field's type.
			return "\n        writer.Write(" + fieldAccessor + ");";
		}
		private static string ReadFieldCode( DataField field )
		{
			var type = field.PropType;
			var name = field.PropName;

			if (type == typeof( DateTime ))
				return "\n        var " + name + " = DateTime.FromBinary( reader.ReadInt64() );";
			if (type == typeof( decimal ))
				return "\n        var " + name + " = NativeDecimalFormatter.Instance.Deserialize( ref reader, options );";
			if (IsIntBackedType( type ))
				return "\n        var " + name + " = reader.ReadInt32();";

			// The reader method name comes from the CLR type name. For example, an int property
			// becomes reader.ReadInt32() and a string becomes reader.ReadString().
			return $"\n        var {name} = reader.Read{type.Name}();";
		}
		/// <summary>
		/// The local names produced by ReadFieldCode feed the object initializer; the trailing
		/// comma is legal C#.
		/// </summary>
		private static string SetFieldCode( DataField field ) => $"\n        {field.PropName} = {field.PropName},";
		/// <summary>
		/// Proxy members are public fields. Interface and ObjectID types become int, and others use
		/// the CLR name, such as String or DateTime.
		/// </summary>
		private static string DefineFieldCode( DataField field ) => $"\n    public {(IsIntBackedType( field.PropType ) ? "int" : field.PropType.Name)} {field.PropName};";

		/// <summary>
		/// True for the types that travel as a 32-bit id: interface references and the Id marker.
		/// </summary>
		private static bool IsIntBackedType( Type propType ) => propType.IsInterface || propType == typeof( ObjectID );
	}
}
