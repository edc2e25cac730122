| Counts VBlank interrupts in RAM at 0xFF0000 (long) and loops, so a test can see the 68000 run.
	.include "header.inc"
start:
	move.w	#0x2700, %sr
	move.l	#0, 0xFF0000
	move.w	#0x8164, 0xC00004	| VDP reg 1: display on, VBlank interrupt on, mode 5
	move.w	#0x2000, %sr
loop:
	addq.l	#1, 0xFF0004
	bra.s	loop
hblank:
	rte
vblank:
	addq.l	#1, 0xFF0000
	rte
rom_end:
