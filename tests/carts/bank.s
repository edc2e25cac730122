| No battery RAM in its header: each boot switches SRAM in at 0xA130F1, keeps what that register
| reads at 0xFF0006, adds one to the byte at 0x200001 and copies what it then reads there to 0xFF0004.
	.include "header.inc"
start:
	move.w	#0x2700, %sr
	move.b	#1, 0xA130F1
	move.b	0xA130F1, 0xFF0006
	move.b	0x200001, %d0
	addq.b	#1, %d0
	move.b	%d0, 0x200001
	move.b	0x200001, 0xFF0004
loop:
	bra.s	loop
hblank:
vblank:
	rte
rom_end:
