# make: the native library and the stand-ins with gcc, then the C# projects.
# make run: the demo against the stand-in peer. make test: the tests.
CFLAGS = -O2 -Wall -fPIC
LIB = controllib_clr/src/controllib
DEMO = controllib_demo_cs/bin/Debug/net10.0/controllib_demo_cs

all: build/libcontrollib.so build/inspection_peer build/jevex.dll
	dotnet build controllib_demo_cs
	dotnet build tests

build/libcontrollib.so: $(LIB).c $(LIB).h
	mkdir -p build
	gcc $(CFLAGS) -shared -o $@ $(LIB).c -lpthread

build/inspection_peer: stubs/inspection_peer.c $(LIB).c $(LIB).h
	gcc $(CFLAGS) -Icontrollib_clr/src -o $@ stubs/inspection_peer.c $(LIB).c -lpthread

build/jevex.dll: stubs/jevex.c
	gcc $(CFLAGS) -shared -o $@ stubs/jevex.c

run: all
	build/inspection_peer "Spring 2026" 2026-04-01 SN-1042 OP17 & peer=$$!; sleep 0.5; $(DEMO); kill $$peer

test: all
	dotnet test tests --no-build

.PHONY: all run test
