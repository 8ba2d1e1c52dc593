/*
 * Runs TypeGenerator.Generate into temporary folders, compiles the written files with Roslyn
 * alongside the example model sources, and loads the results as in-memory assemblies. The
 * end-to-end test joins a server and a client over an in-process duplex stream with StreamJsonRpc
 * and MessagePack. Each side uses the formatters found in its own compiled assembly, and the
 * client reads customers through a proxy. The other tests check that a failing call creates no
 * folders and that two calls write identical files.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using ALBELOR.RPC;
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Nerdbank.Streams;
using Shop.Model;
using StreamJsonRpc;
using Xunit;

namespace Tests;

// Every test that calls Generate stays in this class, so that they never run at once: its builders are static.
public class TypeGeneratorTests
{
    /// <summary>
    /// CallerFilePath is filled in at compile time, so Root is the parent of this source file's
    /// folder in the checkout, not the build output folder.
    /// </summary>
    private static readonly string Root = Path.GetFullPath( Path.Combine( SourceFolder(), ".." ) );
    private static string SourceFolder( [CallerFilePath] string path = "" ) => Path.GetDirectoryName( path )!;

    // What a project with ImplicitUsings enabled gets; the generated client IWorkspace relies on it.
    private const string ImplicitUsings = "global using System; global using System.Collections.Generic; global using System.IO; global using System.Linq; global using System.Net.Http; global using System.Threading; global using System.Threading.Tasks;";

    private static (string Model, string Client) Generate()
    {
        // A fresh temporary folder per call keeps runs apart; the model and client subfolders are
        // left for Generate to create.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var paths = (Path.Combine( folder, "model" ), Path.Combine( folder, "client" ));
        TypeGenerator.Generate( "Shop", "Shop.Client", typeof( Customer ).Assembly, paths.Item1, paths.Item2 );
        return paths;
    }

    private static Assembly Compile( string name, IEnumerable<string> files )
    {
        // Every assembly the test host trusts is referenced except Example.dll, so the Shop.Model
        // types come only from the sources compiled here.
        var references = ((string)AppContext.GetData( "TRUSTED_PLATFORM_ASSEMBLIES" )!).Split( Path.PathSeparator )
            .Where( path => Path.GetFileName( path ) != "Example.dll" )
            .Select( path => MetadataReference.CreateFromFile( path ) );
        // The usings are appended as one more syntax tree, so the generated files compile without
        // declaring those namespaces themselves.
        var trees = files.Select( File.ReadAllText ).Append( ImplicitUsings ).Select( code => CSharpSyntaxTree.ParseText( code ) );
        var compilation = CSharpCompilation.Create( name, trees, references, new( OutputKind.DynamicallyLinkedLibrary ) );
        using var image = new MemoryStream();
        var result = compilation.Emit( image );
        // On failure, the message lists only the error diagnostics, one per line.
        Assert.True( result.Success, string.Join( "\n", result.Diagnostics.Where( d => d.Severity == DiagnosticSeverity.Error ) ) );
        return Assembly.Load( image.ToArray() );
    }

    private static JsonRpc Connect( Stream stream, Assembly generated )
    {
        // Each generated formatter type needs a public parameterless constructor. The composite
        // resolver asks these before StandardResolver, so they take precedence for their types.
        var formatters = generated.GetTypes().Where( typeof( IMessagePackFormatter ).IsAssignableFrom )
            .Select( type => (IMessagePackFormatter)Activator.CreateInstance( type )! ).ToArray();
        var formatter = new MessagePackFormatter();
        formatter.SetMessagePackSerializerOptions( MessagePackSerializerOptions.Standard.WithResolver(
            CompositeResolver.Create( formatters, new IFormatterResolver[] { StandardResolver.Instance } ) ) );
        // The same stream serves for reading and writing, and each message carries a length
        // header.
        return new JsonRpc( new LengthHeaderMessageHandler( stream, stream, formatter ) );
    }

    [Fact]
    public async Task ClientReadsModelObjectsFromServerThroughGeneratedCode()
    {
        // The model side is the example sources plus DataObject plus the generated model files;
        // the client side compiles from generated files alone.
        var (modelPath, clientPath) = Generate();
        var model = Compile( "ShopModel", Directory.GetFiles( Path.Combine( Root, "example", "Model" ) )
            .Append( Path.Combine( Root, "stubs", "DataObject.cs" ) ).Concat( Directory.GetFiles( modelPath ) ) );
        var client = Compile( "ShopClient", Directory.GetFiles( clientPath ) );

        // The types exist only in the runtime-compiled assembly, so dynamic is used to reach them.
        dynamic workspace = Activator.CreateInstance( model.GetType( "Shop.Model.Workspace" )! )!;
        dynamic ada = Activator.CreateInstance( model.GetType( "Shop.Model.Customer" )! )!;
        dynamic bob = Activator.CreateInstance( model.GetType( "Shop.Model.Customer" )! )!;
        ada._Id = 7; ada.Name = "Ada"; ada.Since = new DateTime( 2020, 1, 2, 3, 4, 5, DateTimeKind.Utc ); ada.Balance = 12.34m;
        // Bob refers to Ada, and Ada has no referrer, which sets up the two Referrer checks below.
        bob._Id = 8; bob.Name = "Bob"; bob.Referrer = ada;
        workspace.CustomerMapper[7] = ada;
        workspace.CustomerMapper[8] = bob;

        var (serverStream, clientStream) = FullDuplexStream.CreatePair();
        using var server = Connect( serverStream, model );
        // The server target wraps the populated workspace, passed as its one constructor argument.
        server.AddLocalRpcTarget( Activator.CreateInstance( model.GetType( "Shop.RPC.RPCWorkspace" )!, (object)workspace )! );
        server.StartListening();
        using var rpc = Connect( clientStream, client );
        var clientWorkspace = client.GetType( "Shop.Client.Proxy.IWorkspace" )!;
        var proxy = rpc.Attach( clientWorkspace );
        rpc.StartListening();

        // Giving the parameter types picks the overload that takes an id array.
        var getCustomers = clientWorkspace.GetMethod( "GetCustomer", new[] { typeof( int[] ) } )!;
        dynamic customers = await (dynamic)getCustomers.Invoke( proxy, new object[] { new[] { 7, 8 } } )!;

        Assert.Equal( new[] { 7, 8 }, new[] { (int)customers[0].Id, (int)customers[1].Id } );
        Assert.Equal( "Ada", (string)customers[0].Name );
        // DateTime equality compares ticks only and ignores Kind, so the next line checks that the
        // UTC kind survived the round trip.
        Assert.Equal( new DateTime( 2020, 1, 2, 3, 4, 5 ), (DateTime)customers[0].Since );
        Assert.Equal( DateTimeKind.Utc, ((DateTime)customers[0].Since).Kind );
        Assert.Equal( 12.34m, (decimal)customers[0].Balance );
        // Referrer arrives as an integer: 0 when absent, otherwise the referred customer's id, so
        // Bob gives 7.
        Assert.Equal( 0, (int)customers[0].Referrer );
        Assert.Equal( 7, (int)customers[1].Referrer );
    }

    [Fact]
    public void AssemblyWithoutModelTypesThrowsAndWritesNothing()
    {
        // The random path is never created; Assert.Throws demands exactly Exception, and the
        // folder must still be absent afterwards.
        var folder = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
        Assert.Throws<Exception>( () => TypeGenerator.Generate( "Shop", "Shop.Client", typeof( TypeGenerator ).Assembly, Path.Combine( folder, "model" ), Path.Combine( folder, "client" ) ) );
        Assert.False( Directory.Exists( folder ) );
    }

    [Fact]
    public void SecondGenerateCallWritesTheSameFiles()
    {
        var first = Generate();
        var second = Generate();
        // Each file from the first run must match the file of the same name from the second run,
        // text for text.
        foreach (var (a, b) in new[] { (first.Model, second.Model), (first.Client, second.Client) })
            foreach (var file in Directory.GetFiles( a ))
                Assert.Equal( File.ReadAllText( file ), File.ReadAllText( Path.Combine( b, Path.GetFileName( file ) ) ) );
    }
}
