#!/usr/bin/env python3
"""Stand-in for the kit's download server (the real one can't be had here).

Lays out in a temporary folder what the kit downloads, and serves it with Python's http.server
on 127.0.0.1:8765 until stopped. Prints its address once it is listening; the kit reaches it
through PROVISIONADOR_SERVIDOR. The APKs are placeholders in the format the adb stand-in reads:
"KEY: VALUE" header lines, then padding.
"""
import functools, http.server, json, os, sys, tempfile

PORTA = 8765
ENDERECO = "http://127.0.0.1:%d" % PORTA
WEBVIEW = "124.0.6367.54"


def apk(caminho, cabecalho, tamanho=0):
    os.makedirs(os.path.dirname(caminho), exist_ok=True)
    with open(caminho, "w") as f:
        f.write("".join("%s: %s\n" % linha for linha in cabecalho) + "\n")
        f.write(("0" * 99 + "\n") * (tamanho // 100))


def preparar(pasta):
    apk(os.path.join(pasta, "Zalvotec-Tablet.apk"), [
        ("package", "br.com.soldevan.tablet"), ("versionName", "2026.09.17"),
        ("receiver", ".AdminReceiver"), ("activity", ".SetupActivity"),
        ("service", ".TvUpdateAccessibilityService"),
        ("permission", "android.permission.REQUEST_INSTALL_PACKAGES")], 1100000)
    manifesto = {}
    for abi in ("arm64-v8a", "armeabi-v7a"):
        apk(os.path.join(pasta, "webview", abi, "webview.apk"),
            [("package", "com.google.android.webview"), ("versionName", WEBVIEW)])
        apk(os.path.join(pasta, "webview", abi, "trichrome.apk"),
            [("package", "com.google.android.trichromelibrary"), ("versionName", WEBVIEW)])
        manifesto[abi] = {"pacote": "com.google.android.webview",
                          "webview": "%s/webview/%s/webview.apk" % (ENDERECO, abi),
                          "biblioteca": "%s/webview/%s/trichrome.apk" % (ENDERECO, abi)}
    with open(os.path.join(pasta, "webview", "webview.json"), "w") as f:
        json.dump(manifesto, f, indent=2)


if __name__ == "__main__":
    with tempfile.TemporaryDirectory() as pasta:
        preparar(pasta)
        manipulador = functools.partial(http.server.SimpleHTTPRequestHandler, directory=pasta)
        with http.server.ThreadingHTTPServer(("127.0.0.1", PORTA), manipulador) as servidor:
            print(ENDERECO, flush=True)
            try:
                servidor.serve_forever()
            except KeyboardInterrupt:
                pass
