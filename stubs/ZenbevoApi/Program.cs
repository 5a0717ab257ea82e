// Stand-in for the zenbevo API server: `dotnet run --project stubs/ZenbevoApi -- --urls http://127.0.0.1:5080`.
ZenbevoApi.StubServer.Create(args).Run();
