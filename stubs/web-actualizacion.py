#!/usr/bin/env python3
# Web de actualizaciones de mentira para Capturaya: sirve la carpeta actualizacion/ de al lado
# (actualizacion.json y actualizacion.sig) en http://127.0.0.1:PUERTO/ y, antes, apunta a ella el
# valor UrlActualizacion de HKCU\Software\GARDADEX\Capturaya en el registro de Mono
# (~/.mono/registry). Aquí no hay clave privada de GARDADEX: la firma que sirve no verifica nunca.
# Uso: python3 stubs/web-actualizacion.py [PUERTO]   (8765 si no se da)
import functools
import http.server
import os
import sys
import xml.etree.ElementTree as ET

puerto = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
carpeta = os.path.join(os.path.dirname(os.path.abspath(__file__)), "actualizacion")

clave = os.path.expanduser("~/.mono/registry/CurrentUser/software/gardadex/capturaya")
os.makedirs(clave, exist_ok=True)
valores = os.path.join(clave, "values.xml")
raiz = ET.parse(valores).getroot() if os.path.exists(valores) else ET.Element("values")
for v in raiz.findall("value[@name='UrlActualizacion']"):
    raiz.remove(v)
ET.SubElement(raiz, "value", name="UrlActualizacion", type="string").text = \
    "http://127.0.0.1:%d/actualizacion.json" % puerto
ET.ElementTree(raiz).write(valores, encoding="unicode")

servidor = http.server.ThreadingHTTPServer(
    ("127.0.0.1", puerto), functools.partial(http.server.SimpleHTTPRequestHandler, directory=carpeta))
print("Web de actualizaciones en http://127.0.0.1:%d/" % puerto, flush=True)
servidor.serve_forever()
