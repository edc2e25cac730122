| Runs the CPU cases and keeps each result long at 0xFF0000 + 8n with the SR after it at +4:
| ADDX.L register and memory, SUBX.L register and memory, NEGX.L, ASL.B/.W/.L by 1, ROXL.L and
| ROXR.L by 32. CHK traps log their stacked SR words from 0xFF0060 (end pointer at 0xFF0058).
| STOP #0x0004 from supervisor waits in user mode for the VBlank, the SR then goes to 0xFF0070
| and A7 to 0xFF0074; with C set, a STOP in user mode traps, and the privilege handler keeps the stacked SR at 0xFF0072.
	.equ CHK_TRAP, on_chk
	.equ PRIVILEGE, on_privilege
	.include "header.inc"
	.macro keep res
	move.w	%sr, 4(%a6)
	move.l	\res, (%a6)
	addq.l	#8, %a6
	.endm
	.macro both op, src, dst	| register form, then -(A0),-(A1) on 0xFF0100/4, X and Z set
	move.l	#\src, %d0
	move.l	#\dst, %d1
	move.w	#0x14, %ccr
	\op	%d0, %d1
	keep	%d1
	move.l	%d0, 0xFF0100
	move.l	#\dst, 0xFF0104
	lea	0xFF0104, %a0
	lea	0xFF0108, %a1
	move.w	#0x14, %ccr
	\op	-(%a0), -(%a1)
	keep	(%a1)
	.endm
start:
	move.w	#0x2700, %sr
	lea	0xFF0000, %a6
	both	addx.l, 0x0000FFFF, 0xFFFF0000
	both	subx.l, 0, 0
	moveq	#0, %d0
	move.w	#0x14, %ccr
	negx.l	%d0
	keep	%d0
	move.l	#0x12345640, %d0
	asl.b	#1, %d0
	keep	%d0
	move.l	#0x12344000, %d0
	asl.w	#1, %d0
	keep	%d0
	move.l	#0x40000000, %d0
	asl.l	#1, %d0
	keep	%d0
	moveq	#32, %d1
	move.l	#0x80000001, %d0
	move.w	#0, %ccr
	roxl.l	%d1, %d0
	keep	%d0
	move.l	#0x80000001, %d0
	move.w	#0, %ccr
	roxr.l	%d1, %d0
	keep	%d0
	lea	0xFF0060, %a5
	move.l	#0x1234FFFF, %d0
	move.w	#0, %ccr
	chk.w	#10, %d0		| -1 is below 0: trap with N set
	moveq	#5, %d0
	move.w	#8, %ccr
	chk.w	#-1, %d0		| 5 is above -1: trap with N clear
	chk.w	#10, %d0		| within 0..10: no trap
	move.l	%a5, 0xFF0058
	move.l	#0xFFFD00, %a0
	move.l	%a0, %usp
	move.w	#0x8164, 0xC00004	| VDP reg 1: display on, VBlank interrupt on, mode 5
	stop	#0x0004			| user mode, Z set, until the VBlank
	move.w	%sr, 0xFF0070
	move.l	%sp, 0xFF0074		| the user stack pointer
	move.w	#1, %ccr
	stop	#0x2700			| privileged in user mode
done:
	bra.s	done
on_privilege:
	move.w	(%sp), 0xFF0072
	bra.s	done
on_chk:
	move.w	(%sp), (%a5)+
	rte
hblank:
	rte
vblank:
	rte
rom_end:
