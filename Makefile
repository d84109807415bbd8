# Builds the user32 stand-in, the driver, the phone stand-in and the tests; runs the tests or the driver.
export LD_LIBRARY_PATH := $(CURDIR)/stubs/user32

all: stubs/user32/libuser32.so
	dotnet build src

stubs/user32/libuser32.so: stubs/user32/user32.c
	gcc -shared -fPIC -Wall -o $@ $< -lX11
	ln -sf libuser32.so stubs/user32/libUser32.so

test: all
	xvfb-run -a dotnet test tests

run: all
	mono src/bin/Debug/net48/DriverUSBPhone1.exe
