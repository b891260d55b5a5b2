#!/usr/bin/env python3
# Regenerates the stand-in HSM key files from the clear test keys:
#   stubs/Xml/KeysDict/ClearValues.xml -> stubs/Xml/KeysEnc/ThalesTest.xml (keys as 'U'+32 hex under the ThalesHsm test LMK)
#                                      -> stubs/Xml/KeysSnet/SafeNetTest.xml (clear keys)
# Usage: python3 makekeys.py <ThalesHsm.exe>   (run from stubs/ThalesHsm)
import subprocess, sys, xml.etree.ElementTree as ET
NAMES = ["KEY_AC", "KEY_MAC", "KEY_ENC", "KEY_IDN", "KEY_DCVV", "KEY_CVV", "KEY_PVV", "Option"]
def write(path, comment, sets, conv):
    out = ['<?xml version="1.0" encoding="utf-8"?>', "<!-- " + comment + " -->", "<MetaData>", "  <Keys>"]
    for ks in sets:
        out.append("    <Keyset>")
        out += ["      <%s>%s</%s>" % (n, conv(n, ks.findtext(n)), n) for n in ["BIN", "Name"] + NAMES if ks.findtext(n)]
        out += ["      <Half>False</Half>", "      <Half2>False</Half2>", "    </Keyset>"]
    open(path, "w", encoding="utf-8").write("\n".join(out + ["  </Keys>", "</MetaData>", ""]))
sets = ET.parse("../Xml/KeysDict/ClearValues.xml").getroot().find("Keys")
lmk = lambda n, v: subprocess.check_output(["mono", sys.argv[1], "--lmk-encrypt", v], text=True).strip() if n.startswith("KEY_") else v
write("../Xml/KeysEnc/ThalesTest.xml", "стенд-ин: мастер-ключи эмитентов под тестовым LMK стенд-ина Thales (stubs/ThalesHsm), из ClearValues.xml", sets, lmk)
write("../Xml/KeysSnet/SafeNetTest.xml", "стенд-ин: мастер-ключи эмитентов в открытом виде для стенд-ина SafeNet (stubs/SafeNet.cs), из ClearValues.xml", sets, lambda n, v: v)
