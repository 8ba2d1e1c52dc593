/*
 * Requires two folder arguments, passes them to TypeGenerator.Generate with the assembly holding
 * Customer, then prints each .cs file in both folders.
 */
using ALBELOR.RPC;
using Shop.Model;

if (args.Length != 2)
{
    Console.Error.WriteLine( "usage: dotnet run --project example -- <model folder> <client folder>" );
    return 1;
}

TypeGenerator.Generate( "Shop", "Shop.Client", typeof( Customer ).Assembly, args[0], args[1] );

foreach (var folder in args)
    foreach (var file in Directory.GetFiles( folder, "*.cs" ))
        Console.WriteLine( file );
return 0;
