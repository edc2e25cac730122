| Draws a known picture for the example program: a white 8x8 tile at plane A cell (1,1) on a
| backdrop that is blue, or red while pad 1's B button is held; plays a 440 Hz PSG tone.
	.include "header.inc"
start:
	move.w	#0x2700, %sr
	lea	0xC00004, %a0
	lea	0xC00000, %a1
	move.w	#0x8004, (%a0)		| reg 0: HBlank interrupt off
	move.w	#0x8144, (%a0)		| reg 1: display on, mode 5
	move.w	#0x8230, (%a0)		| plane A at 0xC000
	move.w	#0x8407, (%a0)		| plane B at 0xE000
	move.w	#0x857C, (%a0)		| sprites at 0xF800
	move.w	#0x8700, (%a0)		| backdrop: palette 0 colour 0
	move.w	#0x8C81, (%a0)		| H40
	move.w	#0x8D3F, (%a0)		| hscroll at 0xFC00
	move.w	#0x8F02, (%a0)		| auto-increment 2
	move.w	#0x9001, (%a0)		| 64x32 planes
	move.l	#0xC0020000, (%a0)	| CRAM colour 1: white
	move.w	#0x0EEE, (%a1)
	move.l	#0x40200000, (%a0)	| VRAM 0x0020: tile 1, all colour 1
	moveq	#15, %d0
1:	move.w	#0x1111, (%a1)
	dbra	%d0, 1b
	move.l	#0x40820003, (%a0)	| VRAM 0xC082: plane A cell (1,1) = tile 1
	move.w	#1, (%a1)
	move.b	#0x8E, 0xC00011		| PSG tone 0: period 0xFE (440 Hz), volume 0
	move.b	#0x0F, 0xC00011
	move.b	#0x90, 0xC00011
	move.b	#0x40, 0xA10009		| pad 1: TH is an output
	move.b	#0x40, 0xA10003		| TH high
loop:
	move.w	#0x0E00, %d1		| blue
	btst	#4, 0xA10003		| B held reads 0
	bne.s	2f
	move.w	#0x000E, %d1		| red
2:	move.l	#0xC0000000, (%a0)	| CRAM colour 0
	move.w	%d1, (%a1)
	bra.s	loop
hblank:
vblank:
	rte
rom_end:
