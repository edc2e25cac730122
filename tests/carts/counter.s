| Counts VBlank interrupts in register D7 and copies the count to RAM at 0xFF0000 (long); the main
| loop increments 0xFF0004. A restored state shows in 0xFF0000 only if the CPU registers came back.
	.include "header.inc"
start:
	move.w	#0x2700, %sr
	moveq	#0, %d7
	move.w	#0x8164, 0xC00004	| VDP reg 1: display on, VBlank interrupt on, mode 5
	move.w	#0x2000, %sr
loop:
	addq.l	#1, 0xFF0004
	bra.s	loop
hblank:
	rte
vblank:
	addq.l	#1, %d7
	move.l	%d7, 0xFF0000
	rte
rom_end:
