# Builds the user32 stand-in, the driver, the phone stand-in and the tests; runs the tests, the driver or the phone stand-in.
export LD_LIBRARY_PATH := $(CURDIR)/stubs/user32

all: stubs/user32/libuser32.so
	dotnet build src
	dotnet build stubs/TelefonoUSB

stubs/user32/libuser32.so: stubs/user32/user32.c
	gcc -shared -fPIC -Wall -o $@ $< -lX11
	ln -sf libuser32.so stubs/user32/libUser32.so

test: all
	xvfb-run -a -s -noreset dotnet test tests

run: all
	@mono src/bin/Debug/net48/DriverUSBPhone1.exe

telefono:
	@mono stubs/TelefonoUSB/bin/Debug/net48/TelefonoUSB.exe
