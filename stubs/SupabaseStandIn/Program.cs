// Stand-in for Supabase (its Auth and REST APIs), which can't be had on these machines. It
// serves only the calls the app's sync makes, in memory, for one local account:
//   dotnet run --project stubs/SupabaseStandIn -- --urls http://127.0.0.1:54321
// Settings: AnonKey (the key every call must carry as "apikey") and AccountEmail.
SupabaseStandIn.StandIn.Build(args).Run();
