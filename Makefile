# make test: builds the C stand-ins and every project, then runs every test under Xvfb.
.PHONY: all stubs build test
all: build

stubs:
	$(MAKE) -C stubs

build: stubs
	dotnet build SyncApp.slnx

test: build
	d=$$(mktemp -d); TRIPTRACKER_DIR=$$d LD_LIBRARY_PATH=$(CURDIR)/stubs/bin LD_PRELOAD=$(CURDIR)/stubs/bin/libhosts.so MONO_IOMAP=all xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test SyncApp.slnx --no-build; r=$$?; rm -rf $$d; exit $$r
