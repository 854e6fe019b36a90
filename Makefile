# build: updater.exe, updater.exe.config and the stand-ins' outputs in build/
# test:  the end-to-end tests (need a display: xvfb-run -a make test)
# run:   the updater in build/game against the update server stand-in serving build/release
build:
	dotnet build updater.csproj -c Release -o build
	gcc -shared -fPIC -o build/libkernel32.so stubs/kernel32.c
	gcc -shared -fPIC -o build/libuser32.so stubs/user32.c
	mcs -out:build/FFG.exe stubs/FFG.cs

test: build
	python3 -m pytest -q tests

run: build
	rm -rf build/release && mkdir -p build/release build/game
	cp -r stubs/release/. build/FFG.exe build/release/
	cp build/updater.exe build/updater.exe.config build/libkernel32.so build/libuser32.so build/game/
	python3 stubs/update_server.py build/release & server=$$!; sleep 1; \
	FFG_UPDATE_SERVER=http://127.0.0.1:11200 mono build/game/updater.exe; status=$$?; \
	kill $$server; exit $$status

.PHONY: build test run
