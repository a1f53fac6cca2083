// The start: the host's part (boots the stand-in world, loads CosmosPlugin). Filled by a later issue.
System.Console.WriteLine("AlviLin host: not yet wired.");
