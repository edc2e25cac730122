| Battery RAM at 0x200001-0x203FFF: each boot reads the byte at 0x200001, adds one and writes it
| back, then writes (offset >> 3) & 0xFF at offsets 2 to 0x7FF, so each of the 8 offset classes
| holds every byte value.
	.equ	SRAM_START, 0x200001
	.equ	SRAM_END, 0x203FFF
	.include "header.inc"
start:
	move.w	#0x2700, %sr
	move.b	0x200001, %d0
	addq.b	#1, %d0
	move.b	%d0, 0x200001
	lea	0x200002, %a0
	moveq	#2, %d1
fill:
	move.w	%d1, %d2
	lsr.w	#3, %d2
	move.b	%d2, (%a0)+
	addq.w	#1, %d1
	cmp.w	#0x800, %d1
	bne.s	fill
loop:
	bra.s	loop
hblank:
vblank:
	rte
rom_end:
