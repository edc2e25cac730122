| Shadow/highlight mode (H40, 64x32 planes): plane A 0xC000, sprites 0xF000, hscroll 0xFC00.
| Plane A cells (2,6) and (2,8) hold tile 1 (colour 1, red) with priority; sprite 0 (tile 2, all
| colour 15 of palette 3, the shadow operator, priority) covers cell (2,6) at x 48, y 16.
	.include "header.inc"
	.equ CTRL, 0xC00004
	.equ DATA, 0xC00000
start:
	move.w	#0x2700, %sr
	lea	regs, %a0
1:	move.w	(%a0)+, %d0
	beq.s	2f
	move.w	%d0, CTRL
	bra.s	1b
2:	lea	writes, %a0
3:	move.l	(%a0)+, %d0
	beq.s	5f
	move.l	%d0, CTRL
	move.w	(%a0)+, %d1
4:	move.w	(%a0)+, DATA
	dbra	%d1, 4b
	bra.s	3b
5:	move.w	#0x8144, CTRL		| display on, mode 5
loop:
	bra.s	loop
hblank:
vblank:
	rte

regs:
	.word	0x8004, 0x8104, 0x8230, 0x8407, 0x8578, 0x8700, 0x8B00, 0x8C89, 0x8D3F
	.word	0x8F02, 0x9001, 0x9100, 0x9200, 0

| command long, word count - 1, words; ends with a 0 long
writes:
	.long	0xC0000000		| CRAM 0: colour 1 red
	.word	1, 0x000, 0x00E
	.long	0xC07E0000		| CRAM 63: palette 3 colour 15
	.word	0, 0x0EE
	.long	0x40200000		| VRAM 0x0020: tiles 1 and 2
	.word	31
	.rept	16
	.word	0x1111
	.endr
	.rept	16
	.word	0xFFFF
	.endr
	.long	0x410C0003		| plane A (2,6) to (2,8): tile 1 with priority, blank, tile 1
	.word	2, 0x8001, 0, 0x8001
	.long	0x70000003		| sprite 0: y 16, 1x1, no link, priority, palette 3, tile 2, x 48
	.word	3, 128 + 16, 0, 0xE002, 128 + 48
	.long	0
rom_end:
