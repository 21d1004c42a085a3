# Builds the plug-in with its civ.json and build_orders.txt embedded; the models are copied to models/ beside the DLL.
dotnet build "$PSScriptRoot/../src/CivTemplate.csproj" -c Release
