using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoStandIn;
using System;
using System.Threading.Tasks;
using VelraTro.DataAccess;
using VelraTro.MongoDB.Core;
using Xunit;

namespace VelraTro.Tests
{
    /// <summary>
    /// One session with an open transaction per scope, against the MongoDB stand-in.
    /// </summary>
    public class SessionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own container, scope
        /// and collection.
        /// </summary>
        private readonly ServiceProvider _provider = Setup.Build(new Factory(Setup.StandInUrl));
        private readonly IServiceScope _scope;
        private readonly IClientSessionHandleWrapper _wrapper;
        private readonly IMongoContext _context;
        private readonly IMongoCollection<BsonDocument> _collection;

        public SessionTests()
        {
            _scope = _provider.CreateScope();
            _wrapper = _scope.ServiceProvider.GetRequiredService<IClientSessionHandleWrapper>();
            _context = _scope.ServiceProvider.GetRequiredService<IMongoContext>();
            // A collection of its own for each test, since the stand-in is shared.
            _collection = _wrapper.Client.GetDatabase("test").GetCollection<BsonDocument>(Guid.NewGuid().ToString("N"));
            _collection.InsertOne(_wrapper.Session, new BsonDocument("n", 1));
        }

        public void Dispose()
        {
            // A scope ignores a second Dispose, so tests that end the scope themselves do not
            // commit twice.
            _scope.Dispose();
            _provider.Dispose();
        }

        /// <summary>
        /// No session is passed, so only committed documents are counted.
        /// </summary>
        private long Stored() => _collection.Find(FilterDefinition<BsonDocument>.Empty).ToList().Count;

        [Fact]
        public void Resolving_StartsTransactionAndFillsContext()
        {
            var clientWrapper = _provider.GetRequiredService<IMongoClientWrapper>();

            Assert.True(_wrapper.Session.IsInTransaction);
            Assert.True(_context.IsTransaction);
            Assert.Same(_wrapper.Session, _context.Session);
            Assert.Same(clientWrapper.Client, _context.Client);
            Assert.Equal(clientWrapper.Url, _context.Url);
            Assert.Equal("test", _context.DatabaseName);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Commit_StoresWritesAndCompletesOnce(bool async)
        {
            if (async)
                await _wrapper.CommitAsync();
            else
                _wrapper.Commit();

            Assert.True(_wrapper.IsTransactionCompleted);
            Assert.Equal(1, Stored());

            // A transaction opened on the session afterwards is no longer the wrapper's to commit.
            _wrapper.Session.StartTransaction();
            _collection.InsertOne(_wrapper.Session, new BsonDocument("n", 2));
            _wrapper.Commit();
            _scope.Dispose();
            Assert.Equal(1, Stored());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task RollBack_DropsWritesAndClearsIsTransaction(bool async)
        {
            if (async)
                await _wrapper.RollBackAsync();
            else
                _wrapper.RollBack();

            Assert.True(_wrapper.IsTransactionCompleted);
            Assert.False(_context.IsTransaction);
            _scope.Dispose();
            // The scope end after a rollback commits nothing, so the constructor's document is
            // gone.
            Assert.Equal(0, Stored());
        }

        [Theory]
        [InlineData(null, 1)]
        [InlineData(typeof(NotRollBackException), 1)]
        [InlineData(typeof(InvalidOperationException), 0)]
        public void ScopeEnd_CommitsUnlessAnErrorThatRollsBackWasRecorded(Type error, long stored)
        {
            if (error != null)
                _scope.ServiceProvider.GetRequiredService<IDataAccessContext>().Exception = (Exception)Activator.CreateInstance(error, "recorded");

            _scope.Dispose();

            Assert.Equal(stored, Stored());
            // Ending the scope also clears the context's Session and IsTransaction.
            Assert.Null(_context.Session);
            Assert.False(_context.IsTransaction);
        }

        [Theory]
        [InlineData("Commit")]
        [InlineData("CommitAsync")]
        [InlineData("scope end")]
        public async Task Commit_ThrowsWhenTheCommitIsLost(string how)
        {
            // A server of its own, stopped after the write, so the commit goes down with the connection.
            using var server = new MongoStandInServer(0);
            using var provider = Setup.Build(new Factory($"mongodb://127.0.0.1:{server.Port}/test?serverSelectionTimeoutMS=500"));
            var scope = provider.CreateScope();
            var wrapper = scope.ServiceProvider.GetRequiredService<IClientSessionHandleWrapper>();
            wrapper.Client.GetDatabase("test").GetCollection<BsonDocument>("lost").InsertOne(wrapper.Session, new BsonDocument("n", 1));
            // Stopping the server closes its connections; serverSelectionTimeoutMS=500 keeps the
            // driver from waiting long for it.
            server.Dispose();

            // The synchronous paths run through Task.Run so that Record.ExceptionAsync catches
            // their exceptions as well.
            var error = await Record.ExceptionAsync(() => how == "Commit" ? Task.Run(() => wrapper.Commit()) : how == "CommitAsync" ? wrapper.CommitAsync() : Task.Run(scope.Dispose));

            Assert.IsAssignableFrom<MongoException>(error);
        }
    }
}
