# Builds Lorvitor with the .NET SDK and runs it under Mono, with kernel32's stand-in preloaded.
PRELOAD = $(CURDIR)/obj/stubs/libkernel32.so

build:
	dotnet build Lorvitor.csproj

test:
	dotnet build tests/Lorvitor.Tests.csproj
	xvfb-run -a env LD_PRELOAD=$(PRELOAD) mono $$(dotnet msbuild tests/Lorvitor.Tests.csproj -getProperty:XunitConsole48Path | tr '\\' /) tests/bin/Debug/net48/Lorvitor.Tests.dll -parallel none -noshadow

run: build
	LD_PRELOAD=$(PRELOAD) mono bin/Debug/net48/Lorvitor.exe $(ARGS)

.PHONY: build test run
