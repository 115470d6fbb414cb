all:
	dotnet build src -o bin
	gcc -shared -fPIC -Wall -o bin/libwin32.so stubs/win32.c -lX11 -lXext -lgdiplus
	cp stubs/VideoHost.exe.config bin/

test: all
	xvfb-run -a -s '-screen 0 800x600x24 -wr' bash tests/run.sh
