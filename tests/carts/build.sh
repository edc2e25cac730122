#!/bin/sh
# Assembles each test cartridge source into its image beside it (Debian's binutils-m68k-linux-gnu).
set -e
cd "$(dirname "$0")"
for s in *.s; do
	m68k-linux-gnu-as -m68000 -o /tmp/cart.o "$s"
	m68k-linux-gnu-ld -Ttext=0 -e 0 --oformat binary -o "${s%.s}.bin" /tmp/cart.o
done
