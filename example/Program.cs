/*
 * Shows how writes in a DI scope are committed or rolled back. Each InScope call opens a scope and
 * inserts documents through that scope's session. It then records an error, or none, in the
 * scope's IDataAccessContext, lets the scope end, and lists the collection. The three calls cover
 * no error, an ordinary exception and NotRollBackException.
 */
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Linq;
using VelraTro.DataAccess;
using VelraTro.MongoDB.Core;

var services = new ServiceCollection();
services.AddLogging();
services.AddMongoClientFactory();
using var provider = services.BuildServiceProvider();

var clientWrapper = provider.GetRequiredService<IMongoClientWrapper>();
Console.WriteLine($"URL: {clientWrapper.Url}, database: {clientWrapper.DatabaseName}");
// The handle comes from the root provider's client; only the session passed to InsertOne ties a
// write to a scope's transaction.
var orders = clientWrapper.Client.GetDatabase(clientWrapper.DatabaseName).GetCollection<BsonDocument>("orders");

// Each scope writes in its session; when the scope ends, the recorded error decides commit or rollback.
void InScope(string title, Exception error, params string[] names)
{
    using (var scope = provider.CreateScope())
    {
        var session = scope.ServiceProvider.GetRequiredService<IClientSessionHandleWrapper>().Session;
        foreach (var name in names)
            orders.InsertOne(session, new BsonDocument("name", name));
        scope.ServiceProvider.GetRequiredService<IDataAccessContext>().Exception = error;
    }
    // This read passes no session, so it sees committed documents only: third never appears, while
    // first, second and fourth do.
    var stored = orders.Find(FilterDefinition<BsonDocument>.Empty).ToList().Select(d => d["name"].AsString);
    Console.WriteLine($"{title}: orders holds [{string.Join(", ", stored)}]");
}

InScope("No error, committed", null, "first", "second");
InScope("Error recorded, rolled back", new InvalidOperationException("failed"), "third");
InScope("NotRollBackException recorded, committed", new NotRollBackException("kept"), "fourth");
