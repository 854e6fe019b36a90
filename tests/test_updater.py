"""End-to-end tests: the built updater.exe run with mono in a game folder, on the display,
against the update server stand-in (run in-process so that its requests can be read)."""
import ctypes
import importlib.util
import os
import shutil
import socket
import subprocess
import threading
import time

import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
BUILD = os.path.join(ROOT, "build")
spec = importlib.util.spec_from_file_location("update_server", os.path.join(ROOT, "stubs", "update_server.py"))
update_server = importlib.util.module_from_spec(spec)
spec.loader.exec_module(update_server)


class Recorder(update_server.Handler):
    def log_request(self, code="-", size="-"):
        self.server.requests.append((self.command, self.path, int(code)))


def write(folder, path, data):
    full = os.path.join(folder, path)
    os.makedirs(os.path.dirname(full), exist_ok=True)
    with open(full, "wb") as output:
        output.write(data)


def read(folder, path):
    with open(os.path.join(folder, path), "rb") as source:
        return source.read()


@pytest.fixture
def folders(tmp_path):
    release, game = str(tmp_path / "release"), str(tmp_path / "game")
    os.makedirs(game)
    for name in ("updater.exe", "updater.exe.config", "libkernel32.so", "libuser32.so"):
        shutil.copy(os.path.join(BUILD, name), game)
    shutil.copytree(os.path.join(ROOT, "stubs", "release"), release)
    shutil.copy(os.path.join(BUILD, "FFG.exe"), release)
    return release, game


def serve(release, keep=(), handler=Recorder):
    server = update_server.ThreadingHTTPServer(("127.0.0.1", 0), handler)
    server.folder, server.keep, server.requests = release, set(keep), []
    threading.Thread(target=server.serve_forever, daemon=True).start()
    return server


def free_port():
    with socket.socket() as probe:
        probe.bind(("127.0.0.1", 0))
        return probe.getsockname()[1]


def start(game, port, **changes):
    environment = dict(os.environ, FFG_UPDATE_SERVER="http://127.0.0.1:%d" % port, **changes)
    environment = {name: value for name, value in environment.items() if value is not None}
    return subprocess.Popen(["mono", "updater.exe"], cwd=game, env=environment,
                            stdout=subprocess.PIPE, stderr=subprocess.PIPE, text=True)


def run(game, server, **changes):
    process = start(game, server.server_address[1], **changes)
    output, errors = process.communicate(timeout=90)
    return errors


def game_started(game, times=1, tries=200):
    path = os.path.join(game, "ffg-started.txt")
    for _ in range(tries):
        if os.path.exists(path) and len(read(game, "ffg-started.txt").splitlines()) >= times:
            return True
        time.sleep(0.1)
    return False


def window(name):
    """The visible X window (Mono makes one for each control) whose title is the name."""
    for _ in range(300):
        for found in subprocess.run(["xdotool", "search", "--onlyvisible", "--name", "."],
                                    capture_output=True, text=True).stdout.split():
            if subprocess.run(["xdotool", "getwindowname", found], capture_output=True, text=True).stdout.strip() == name:
                return found
        time.sleep(0.1)
    raise AssertionError("no window " + name)


def click(name):
    subprocess.run(["xdotool", "mousemove", "--window", window(name), "5", "5", "click", "1"], check=True)


def close(name):
    """Sends the window WM_DELETE_WINDOW, as a window manager does when the player closes it."""
    x11 = ctypes.CDLL("libX11.so.6")
    x11.XOpenDisplay.restype = ctypes.c_void_p
    x11.XInternAtom.argtypes, x11.XInternAtom.restype = [ctypes.c_void_p, ctypes.c_char_p, ctypes.c_int], ctypes.c_ulong
    x11.XSendEvent.argtypes = [ctypes.c_void_p, ctypes.c_ulong, ctypes.c_int, ctypes.c_long, ctypes.c_void_p]
    x11.XCloseDisplay.argtypes = [ctypes.c_void_p]
    display, target = x11.XOpenDisplay(None), int(window(name))
    # XClientMessageEvent as longs: type, serial, send_event, display, window, message_type, format, data
    event = (ctypes.c_long * 24)(33, 0, 0, 0, target, x11.XInternAtom(display, b"WM_PROTOCOLS", 0), 32,
                                 x11.XInternAtom(display, b"WM_DELETE_WINDOW", 0))
    x11.XSendEvent(display, target, 0, 0, event)
    x11.XCloseDisplay(display)


def test_fresh_install_downloads_each_file(folders):
    release, game = folders
    write(release, "data/noise.bin", os.urandom(5000))
    write(release, "data/fish.txt", "карась ".encode() * 500)
    server = serve(release)
    run(game, server)
    fetched = sorted(path for method, path, code in server.requests if path.startswith("/files/"))
    assert fetched == ["/files/FFG.exe", "/files/data/fish.txt", "/files/data/noise.bin", "/files/data/sample.txt"]
    for path in ("FFG.exe", "data/fish.txt", "data/noise.bin", "data/sample.txt"):
        assert read(game, path) == read(release, path)
    manifest = update_server.release_files(release, set())
    assert manifest["data/fish.txt"][1]["gz"] > 0 and manifest["data/noise.bin"][1]["gz"] == 0
    assert read(game, "update.version").decode() in read(game, "update.manifest").decode()
    assert b'"data/noise.bin"' in read(game, "update.cache")
    assert os.listdir(os.path.join(game, ".update")) == []
    assert game_started(game)


def test_closing_the_window_mid_download_ends_the_updater(folders):
    release, game = folders
    asked = threading.Event()

    class Slow(Recorder):
        def do_GET(self):
            if self.path.startswith("/files/"):
                asked.set()
                time.sleep(2)
            super().do_GET()

    process = start(game, serve(release, handler=Slow).server_address[1])
    assert asked.wait(30)
    close("Atom Fishing: обновление")
    assert process.wait(timeout=30) == 0
    assert not os.path.exists(os.path.join(game, "updater-error.log"))


def test_six_or_more_changes_come_in_one_batch(folders):
    release, game = folders
    for number in range(6):
        write(release, "maps/map%d.dat" % number, os.urandom(700) if number % 2 else b"map %d " % number * 300)
    server = serve(release)
    run(game, server)
    assert [request for request in server.requests if request[0] == "POST"] == [("POST", "/batch", 200)]
    assert not [path for method, path, code in server.requests if path.startswith("/files/")]
    for number in range(6):
        assert read(game, "maps/map%d.dat" % number) == read(release, "maps/map%d.dat" % number)
    assert game_started(game)


def test_nothing_changed_uses_the_saved_manifest(folders):
    release, game = folders
    run(game, serve(release))
    times = os.stat(os.path.join(game, "data", "sample.txt"))
    write(game, "data/sample.txt", read(game, "data/sample.txt").upper())
    os.utime(os.path.join(game, "data", "sample.txt"), ns=(times.st_atime_ns, times.st_mtime_ns))
    server = serve(release)
    run(game, server)
    assert server.requests == [("GET", "/manifest.json", 304)]
    assert read(game, "data/sample.txt") != read(release, "data/sample.txt")
    assert game_started(game, 2)


def test_hash_check_and_files_the_player_edits(folders):
    release, game = folders
    write(release, "settings.ini", b"volume=5\n")
    write(release, "profile.ini", b"name=\n")
    write(game, "data/sample.txt", b"x" * len(read(release, "data/sample.txt")))
    write(game, "settings.ini", b"volume=9\nmusic=off\n")
    run(game, serve(release, keep=("settings.ini", "profile.ini")))
    assert read(game, "data/sample.txt") == read(release, "data/sample.txt")
    assert read(game, "settings.ini") == b"volume=9\nmusic=off\n"
    assert read(game, "profile.ini") == b"name=\n"
    assert game_started(game)


def test_self_update_through_the_manifest(folders):
    release, game = folders
    served = read(game, "updater.exe") + b"\0" * 512
    write(release, "updater.exe", served)
    run(game, serve(release))
    assert game_started(game)
    assert read(game, "updater.exe") == served
    assert not [name for name in os.listdir(game) if name.startswith("updater.exe.") and name != "updater.exe.config"]


def test_pending_self_update_is_applied_at_start(folders):
    release, game = folders
    staged = read(game, "updater.exe") + b"\0" * 512
    write(game, "updater.exe.new", staged)
    write(game, "updater.exe.old", b"stale")
    run(game, serve(release))
    assert game_started(game)
    assert read(game, "updater.exe") == staged
    assert not os.path.exists(os.path.join(game, "updater.exe.new"))
    assert not os.path.exists(os.path.join(game, "updater.exe.old"))


def test_broken_transfer_is_tried_again(folders):
    release, game = folders

    class Breaking(Recorder):
        def do_GET(self):
            if self.path == "/files/FFG.exe" and not self.server.requests[1:]:
                self.send_response(200)
                self.send_header("Content-Length", str(len(read(release, "FFG.exe"))))
                self.end_headers()
                self.wfile.write(read(release, "FFG.exe")[:1000])
                return
            super().do_GET()

    server = serve(release, handler=Breaking)
    run(game, server)
    assert [path for method, path, code in server.requests].count("/files/FFG.exe") == 2
    assert read(game, "FFG.exe") == read(release, "FFG.exe")
    assert game_started(game)


@pytest.mark.parametrize("answers", [["Yes"], ["No", "Запустить игру"]])
def test_unreachable_server_offers_to_start_the_game(folders, answers):
    release, game = folders
    shutil.copy(os.path.join(release, "FFG.exe"), game)
    process = start(game, free_port())
    for answer in answers:
        click(answer)
    assert game_started(game)
    process.wait(timeout=30)


def test_failed_update_logs_and_enables_the_start_button(folders):
    release, game = folders
    shutil.copy(os.path.join(release, "FFG.exe"), game)
    os.makedirs(os.path.join(game, "data", "sample.txt"))
    process = start(game, serve(release).server_address[1])
    window("OK")
    assert "data/sample.txt после трёх попыток" in read(game, "updater-error.log").decode()
    assert not game_started(game, times=1, tries=10)
    click("OK")
    click("Запустить игру")
    assert game_started(game)
    process.wait(timeout=30)


def test_window_that_cannot_open_still_starts_the_game(folders):
    release, game = folders
    shutil.copy(os.path.join(release, "FFG.exe"), game)
    errors = run(game, serve(release), DISPLAY=None)
    assert "Не удалось открыть окно обновления" in errors
    assert os.path.exists(os.path.join(game, "updater-error.log"))
    assert game_started(game)


def test_file_gone_from_the_release_fetches_the_manifest_again(folders):
    release, game = folders

    class Dropping(Recorder):
        def do_GET(self):
            super().do_GET()
            if self.path == "/manifest.json" and os.path.exists(os.path.join(release, "data", "sample.txt")):
                os.remove(os.path.join(release, "data", "sample.txt"))

    server = serve(release, handler=Dropping)
    run(game, server)
    assert ("GET", "/files/data/sample.txt", 404) in server.requests
    assert [path for method, path, code in server.requests].count("/manifest.json") == 2
    assert read(game, "FFG.exe") == read(release, "FFG.exe")
    assert game_started(game)
