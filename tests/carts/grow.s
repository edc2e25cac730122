| No battery RAM in its header: writing 0x11 at 0x200001 gives it battery RAM; 0x2233 at 0x200040
| and 0x44 at 0x200081 each land past its end, so it grows to hold them.
	.include "header.inc"
start:
	move.w	#0x2700, %sr
	move.b	#0x11, 0x200001
	move.w	#0x2233, 0x200040
	move.b	#0x44, 0x200081
loop:
	bra.s	loop
hblank:
vblank:
	rte
rom_end:
