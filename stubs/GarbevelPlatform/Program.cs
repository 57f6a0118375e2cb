// Stand-in for the platform's web server. Start: dotnet run --project stubs/GarbevelPlatform -- --urls http://127.0.0.1:5080
GarbevelPlatform.PlatformServer.Create(args).Run();
