| Draws a known picture for the video tests (H40, 224 lines, 64x32 planes) and counts interrupts.
| VRAM: tiles 1, 2 (colours 1, 2) by 68000->VRAM DMA; tile 3 by DMA fill (colour 3); tile 4 by DMA
| copy of tile 1; tiles 5 (colour 4, window) and 6 (colour 6, sprite) by the data port. A DMA fill
| of one byte at 0xFFFE with auto-increment 0xF2 wraps to 0x00F1; the word at 0x00F0 read back goes
| to RAM 0xFF0030.
| Plane A 0xC000, window 0xB000, plane B 0xE000, sprites 0xF000, hscroll 0xFC00.
| Window: the top 8 lines (reg 0x12) and cells 0-3 of every other line (reg 0x11).
| Cells (row, column): A (2,6) tile 1 over B (2,6) tile 2; B (2,8) tile 2; A (2,10) tile 3;
| A (2,12) tile 4 in palette 1; window (0,3) and (4,3) tile 5; A (0,10) tile 1 under the window;
| A (4,4) tile 1; A (8,12) tile 1 under sprite 0 (tile 6 at x 96, y 64). Background colour 5.
| RAM: 0xFF0000 VBlanks, 0xFF0004 HBlanks, 0xFF000C HV table index, 0xFF0010 two HV reads taken
| back to back in one line (long), 0xFF0020 HV reads of the first 8 HBlanks of the last frame.
| At the 30th VBlank the background colour becomes colour 7.
	.include "header.inc"
	.equ CTRL, 0xC00004
	.equ DATA, 0xC00000
	.macro vram addr
	.long 0x40000000 + (((\addr) & 0x3FFF) << 16) + ((\addr) >> 14)	| "|" starts a comment here
	.endm
	.macro name addr, value
	vram \addr
	.word 0, \value
	.endm
start:
	move.w	#0x2700, %sr
	tst.w	0xC00008		| the first HV read is random: throw it away
	lea	regs, %a0
	bsr	set_regs
	| 68000 -> VRAM DMA: 32 words from tiles to VRAM 0x0020
	move.l	#tiles, %d0
	lsr.l	#1, %d0
	move.w	#0x9500, %d1
	move.b	%d0, %d1
	move.w	%d1, CTRL
	lsr.l	#8, %d0
	move.w	#0x9600, %d1
	move.b	%d0, %d1
	move.w	%d1, CTRL
	lsr.l	#8, %d0
	move.w	#0x9700, %d1
	move.b	%d0, %d1
	and.b	#0x7F, %d1
	move.w	%d1, CTRL
	move.l	#0x40200080, CTRL
	| DMA fill of tile 3 (VRAM 0x0060) with 0x33, then DMA copy of tile 1 to tile 4 (0x0080)
	lea	fill_regs, %a0
	bsr	set_regs
	move.l	#0x40600080, CTRL
	move.w	#0x3333, DATA
	bsr	dma_wait
	lea	copy_regs, %a0
	bsr	set_regs
	move.l	#0x008000C0, CTRL
	bsr	dma_wait
	lea	wrap_regs, %a0
	bsr	set_regs
	move.l	#0x7FFE0083, CTRL	| VRAM 0xFFFE, DMA
	move.w	#0x5A5A, DATA
	bsr	dma_wait
	move.l	#0x00F00000, CTRL	| VRAM read 0x00F0
	move.w	DATA, 0xFF0030
	move.w	#0x8F02, CTRL
	lea	writes, %a0
1:	move.l	(%a0)+, %d0
	beq.s	3f
	move.l	%d0, CTRL
	move.w	(%a0)+, %d1
2:	move.w	(%a0)+, DATA
	dbra	%d1, 2b
	bra.s	1b
3:	move.w	#0x8014, CTRL		| HBlank interrupt on
	move.w	#0x8174, CTRL		| display on, VBlank interrupt, DMA, mode 5
	move.w	#0x2000, %sr
loop:
	move.w	0xC00008, %d0
	move.w	0xC00008, %d1
	move.w	%d0, %d2
	eor.w	%d1, %d2
	and.w	#0xFF00, %d2
	bne.s	loop
	swap	%d0
	move.w	%d1, %d0
	move.l	%d0, 0xFF0010
	bra.s	loop

set_regs:
	move.w	(%a0)+, %d0
	beq.s	1f
	move.w	%d0, CTRL
	bra.s	set_regs
1:	rts

dma_wait:
	btst	#1, 0xC00005
	bne.s	dma_wait
	rts

hblank:
	movem.l	%d0/%a0, -(%sp)
	addq.l	#1, 0xFF0004
	move.w	0xFF000C, %d0
	cmp.w	#16, %d0
	bcc.s	1f
	lea	0xFF0020, %a0
	move.w	0xC00008, (%a0, %d0.w)
	addq.w	#2, 0xFF000C
1:	movem.l	(%sp)+, %d0/%a0
	rte

vblank:
	addq.l	#1, 0xFF0000
	clr.w	0xFF000C
	cmp.l	#30, 0xFF0000
	bne.s	1f
	move.w	#0x8707, CTRL
1:	rte

regs:
	.word	0x8004, 0x8114, 0x8230, 0x832C, 0x8407, 0x8578, 0x8705, 0x8A0F, 0x8B00
	.word	0x8C81, 0x8D3F, 0x8F02, 0x9001, 0x9102, 0x9201, 0x9320, 0x9400, 0
fill_regs:
	.word	0x8F01, 0x9320, 0x9400, 0x9780, 0
copy_regs:
	.word	0x9320, 0x9400, 0x9520, 0x9600, 0x97C0, 0
wrap_regs:
	.word	0x8FF2, 0x9301, 0x9400, 0x9780, 0

	.align	2
tiles:
	.rept	16
	.word	0x1111
	.endr
	.rept	16
	.word	0x2222
	.endr

| command long, word count - 1, words; ends with a 0 long
writes:
	.long	0xC0000000		| CRAM 0: palette 0 colours 0-7, palette 1 colours 0-1
	.word	17, 0x000, 0x00E, 0x0E0, 0xE00, 0x0EE, 0x222, 0xE0E, 0x468
	.word	0, 0, 0, 0, 0, 0, 0, 0, 0, 0x8A4
	vram	0x00A0
	.word	31
	.rept	16
	.word	0x4444
	.endr
	.rept	16
	.word	0x6666
	.endr
	name	0xC000 + (2 * 64 + 6) * 2, 0x0001
	name	0xE000 + (2 * 64 + 6) * 2, 0x0002
	name	0xE000 + (2 * 64 + 8) * 2, 0x0002
	name	0xC000 + (2 * 64 + 10) * 2, 0x0003
	name	0xC000 + (2 * 64 + 12) * 2, 0x2004
	name	0xB000 + (0 * 64 + 3) * 2, 0x0005
	name	0xB000 + (4 * 64 + 3) * 2, 0x0005
	name	0xC000 + (0 * 64 + 10) * 2, 0x0001
	name	0xC000 + (4 * 64 + 4) * 2, 0x0001
	name	0xC000 + (8 * 64 + 12) * 2, 0x0001
	vram	0xF000			| sprite 0: y 64, 1x1, no link, tile 6, x 96
	.word	3, 128 + 64, 0, 0x0006, 128 + 96
	.long	0
rom_end:
