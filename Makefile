# Builds the setup program with Debian's Mono; the payload's launcher and the shell's link object
# (bin/libole32.so, which Mono finds on LD_LIBRARY_PATH) are stand-ins from stubs/.
MCS = mcs -sdk:4.8-api
EXE = bin/ProjectGSetup.exe

all: $(EXE) bin/libole32.so

$(EXE): src/ProjectGSetup.cs bin/payload.zip src/project-g-logo.png
	$(MCS) -target:winexe -r:System.Windows.Forms -r:System.Drawing -r:System.IO.Compression \
		-resource:bin/payload.zip,payload.zip -resource:src/project-g-logo.png,project-g-logo.png -out:$@ src/ProjectGSetup.cs

# The launcher goes into the payload under the file name that the installer uses.
bin/SDGO-Launcher.exe: stubs/launcher.cs
	mkdir -p bin
	$(MCS) -out:$@ $<

# -j puts both entries at the zip's root, with no folder entries.
bin/payload.zip: bin/SDGO-Launcher.exe src/payload/launcher-config.json
	rm -f $@
	zip -jq $@ $^

bin/libole32.so: stubs/ole32.c
	mkdir -p bin
	cc -shared -fPIC -o $@ $<

check: all
	bash tests/run.sh

run: all
	LD_LIBRARY_PATH=bin mono $(EXE)

.PHONY: all check run
