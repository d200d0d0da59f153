# Builds the Windows stand-in (stubs/), the sample driver package and the installer; runs the tests.
CONFIG      = Release
APP_DIR     = src/bin/$(CONFIG)/net48
STUB_LIB    = stubs/lib/libwinspool.drv.so
PKG_DIR     = stubs/build/package
CAB         = stubs/build/ILP4200_Driver.cab

export WINAPI_STANDIN_DIR ?= $(CURDIR)/standin
export LD_LIBRARY_PATH := $(CURDIR)/stubs/lib:$(LD_LIBRARY_PATH)
export PATH := $(CURDIR)/stubs/bin:$(PATH)

XVFB = $(if $(DISPLAY),,xvfb-run -a -s "-screen 0 1280x1024x24")

.PHONY: all app test run clean

all: $(STUB_LIB) $(CAB) app

$(STUB_LIB): stubs/winapi_standin.c
	mkdir -p stubs/lib
	gcc -shared -fPIC -O2 -Wall -o $@ $<
	ln -sf libwinspool.drv.so stubs/lib/libsetupapi.so
	ln -sf libwinspool.drv.so stubs/lib/libnewdev.so

$(CAB): $(wildcard stubs/package/*)
	rm -rf $(PKG_DIR) && mkdir -p $(PKG_DIR)
	cp stubs/package/*.inf $(PKG_DIR)/
	openssl req -x509 -newkey rsa:2048 -nodes -keyout $(PKG_DIR)/signer.key -days 3650 \
	    -subj "/CN=Zendanex Driver Publisher" -config stubs/package/signer.cnf -extensions signer \
	    -outform DER -out $(PKG_DIR)/ilp4200.cat
	rm -f $(PKG_DIR)/signer.key $@
	cd $(PKG_DIR) && gcab -c -n ../ILP4200_Driver.cab *

app: $(CAB)
	dotnet build src/ILP4200_DriverInstaller.csproj -c $(CONFIG) -nologo -v q

test: all
	$(XVFB) dotnet test tests/ILP4200_DriverInstaller.Tests.csproj -c $(CONFIG) -nologo

run: all
	mkdir -p $(WINAPI_STANDIN_DIR)
	$(XVFB) mono $(APP_DIR)/ILP4200_DriverInstaller.exe $(ARGS)

clean:
	rm -rf stubs/lib stubs/build src/bin src/obj tests/bin tests/obj
