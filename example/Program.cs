/*
 * The host's part: builds the container through the stand-in InitializationEngine, which scans the
 * add-on assembly as the CMS host does, makes each request's services what Injected<T> reads, and
 * serves the add-on's controllers on the --urls it is given.
 */
using EPiServer.Forms.ServiceApi;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Builder;

var builder = WebApplication.CreateBuilder(args);
var engine = new InitializationEngine(builder.Services, typeof(InitializationModule).Assembly);
var app = builder.Build();
app.Use((context, next) =>
{
    ServiceLocator.Current = context.RequestServices;
    return next(context);
});
engine.Initialize();
app.MapControllers();
app.Run();
